/*
 * Keeps a named, ordered list of text values and writes it as a brace-enclosed list of
 * single-quoted entries. Values are appended one at a time, and Clone copies the list so that the
 * copy and the original can grow apart.
 */
namespace CbdiLinAdapter.MStructure {
  using System;
  using System.Collections.Generic;
  using System.Text;

  internal class CellArrayAttribute : AbstractAttribute {
    private IList<string> values;

    public int ValueCount {
      get {
        return values.Count;
      }
    }

    public CellArrayAttribute(string name)
      : base(name) {
      values = new List<string>();
    }

    public void AddValue(string value) {
      values.Add(value);
    }

    /**
     * This method prints an attribute to an output file
     * The result for the file ist: {'VALUE1', 'VALUE2', 'VALUE3'}
     * 
     */
    protected override string GetValueString() {
      StringBuilder builder = new StringBuilder();
      // count is one-based, so a separator goes after every value but the last: A, B gives {'A',
      // 'B'}, and an empty list gives {}.
      int count = 1;
      builder.Append("{");
      foreach (string value in values) {
        builder.Append("'");
        builder.Append(value);
        builder.Append("'");
        if (count < values.Count) {
          builder.Append(", ");
        }
        count++;
      }
      builder.Append("}");
      return builder.ToString();
    }

    public override object Clone() {
      CellArrayAttribute clone = (CellArrayAttribute)this.MemberwiseClone();
      // A fresh list keeps later AddValue calls on either object from showing up in the other.
      clone.values = new List<string>();
      foreach (string value in this.values) {
        clone.values.Add(value);
      }
      return clone;
    }

    public bool Contains(string value) {
      return values != null && values.Contains(value);
    }
  }
}

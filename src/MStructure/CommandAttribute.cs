namespace CbdiLinAdapter.MStructure {
  using System;

  internal class CommandAttribute : AbstractAttribute {
    private string value;

    public CommandAttribute(string name, string value)
      : base(name) {
      this.value = value;
    }

    /**
     * This method prints an attribute to an output file
     * The result for the file is: VALUE
     * 
     */
    protected override string GetValueString() {
      if (value != null) {
        // Text holding a newline is written as sprintf(...) with each newline turned into the two
        // characters \n. The field keeps the given text, so every call prints the same.
        if (value.IndexOf("\n") != -1) {
          return "sprintf(" + value.Replace("\n", "\\n") + ")";
        }
        else {
          return value;
        }
      }
      else {
        // A null command prints as an empty value.
        return string.Empty;
      }
    }

    public override object Clone() {
      return this.MemberwiseClone();
    }
  }
}

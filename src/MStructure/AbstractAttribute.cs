namespace CbdiLinAdapter.MStructure {
  using System.IO;

  /**
   * An attribute is a leaf of the structure: one line "path.name = value;" in the output file.
   */
  internal abstract class AbstractAttribute : IMStructElement {
    private string name;

    protected AbstractAttribute(string name) {
      this.name = name;
    }

    protected abstract string GetValueString();

    public abstract object Clone();

    public string GetName() {
      return name;
    }

    public void SetName(string name) {
      this.name = name;
    }

    /**
     * Writes path + name, (idx) for an element of a list, and the value. An attribute closes no
     * paragraph, so it returns false.
     */
    public bool PrintElement(string path, int idx, bool newParagraph, StreamWriter writer) {
      writer.WriteLine(path + name + (idx >= 0 ? "(" + idx + ")" : string.Empty) + " = " + GetValueString() + ";");
      return false;
    }

    public int GetChildCount(string childName) {
      return 0;
    }
  }
}

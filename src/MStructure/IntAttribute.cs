namespace CbdiLinAdapter.MStructure {
  using System.Globalization;

  internal class IntAttribute : AbstractAttribute {
    private long value;
    private bool isNull;

    public IntAttribute(string name, long value)
      : base(name) {
      this.value = value;
    }

    public IntAttribute(string name)
      : base(name) {
      // Built from the name alone, the value prints as MFile.emptyNumeric.
      this.isNull = true;
    }

    /**
     * This method prints an attribute to an output file
     * The result for the file ist: '-1'
     * 
     */
    protected override string GetValueString() {
      if (isNull) {
        return MFile.emptyNumeric;
      }
      else {
        // Invariant culture prints digits without group separators, for example -1 or 1000.
        return this.value.ToString(CultureInfo.InvariantCulture);
      }
    }

    public override object Clone() {
      return this.MemberwiseClone();
    }
  }
}

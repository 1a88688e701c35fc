namespace CbdiLinAdapter.MStructure {
  internal class DoubleAttribute : AbstractAttribute {
    private double value;
    private bool isNull;

    public DoubleAttribute(string name, double value)
      : base(name) {
      this.value = value;
    }

    public DoubleAttribute(string name)
      : base(name) {
      // A value built from the name alone prints as MFile.emptyNumeric instead of a number.
      this.isNull = true;
    }

    /**
     * This method prints an attribute to an output file
     * The result for the file ist: '-1.0'
     * 
     */
    protected override string GetValueString() {
      if (isNull) {
        return MFile.emptyNumeric;
      }
      else {
        // Format "F" uses the default decimal count of MFile.cultureInfo, so for example 1.5
        // prints as 1.50 when that is two.
        return this.value.ToString("F", MFile.cultureInfo);
      }
    }

    public override object Clone() {
      return this.MemberwiseClone();
    }
  }
}

namespace CbdiLinAdapter.MStructure {
  using System.Globalization;
  using System.IO;

  /**
   * Writes a root structure into an M file, and holds what the attributes print with.
   */
  internal static class MFile {
    public const string emptyNumeric = "[]";

    // Format "F" prints 15 decimals, so a factor such as 0.00390625 keeps all its digits.
    public static readonly CultureInfo cultureInfo = new CultureInfo(string.Empty) { NumberFormat = { NumberDecimalDigits = 15 } };

    public static void Write(IMStructElement root, FileInfo file) {
      using (StreamWriter writer = new StreamWriter(file.FullName)) {
        root.PrintElement(string.Empty, -1, true, writer);
      }
    }

    /**
     * A text value as a MATLAB literal: 'text', its single quotes doubled.
     */
    public static CommandAttribute Text(string name, string value) {
      return new CommandAttribute(name, "'" + (value ?? string.Empty).Replace("'", "''") + "'");
    }
  }
}

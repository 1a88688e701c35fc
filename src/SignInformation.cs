namespace CbdiLinAdapter {
  /// <summary>
  /// Describes information about a signal coding, which signed/unsigned
  /// data can be expected.
  /// </summary>
  public enum SignInformation {
    /// <summary>
    /// The explicit numbers fix each value, so the members should not be renumbered.
    /// </summary>
    Unsupported =0,
    Unknown = 1,
    Signed = 2,
    Unsigned = 3,
    Float_Double = 4,
  }
}

namespace CbdiLinAdapter {
  /// <summary>
  /// Describes the immanent severity ob an <see cref="Error"/>.
  /// </summary>
  internal enum ErrorSeverity {
    /// <summary>
    /// The order runs from lowest to highest severity.
    /// </summary>
    Info, // lowest
    Warning,
    Error // highest
  }
}

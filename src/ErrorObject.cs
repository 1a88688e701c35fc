namespace CbdiLinAdapter
{
    /// <summary>
    /// A warning or error that goes into the Errors list of an M file.
    /// </summary>
    internal class ErrorObject
    {
        /// <summary>
        /// Ready for a MATLAB literal: single quotes are doubled.
        /// </summary>
        public string Description { get; set; }

        public ErrorSeverity ErrorSeverity { get; set; }
    }
}

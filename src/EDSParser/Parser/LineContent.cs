namespace EDSParser.Parser
{
    /// <summary>
    /// Represents a meaningful line of EDS file with boolean value indicating if it is the name
    /// of a new section.
    /// </summary>
    internal class LineContent
    {
        /// <summary>
        /// Is the content the name of a new section or not.
        /// </summary>
        public bool isNewSection;

        /// <summary>
        /// The eds line content.
        /// </summary>
        public string lineContent;

        /// <summary>
        /// Initializes a new instance of the <see cref="LineContent"/> class.
        /// </summary>
        /// <param name="isNewSection">if set to <c>true</c> the line content is the name of a new section.</param>
        /// <param name="lineContent">Content of the line.</param>
        public LineContent(bool isNewSection, string lineContent)
        {
            // Both values are stored as given. Nothing is checked here, so the caller decides
            // whether the text names a section.
            this.isNewSection = isNewSection;
            this.lineContent = lineContent;
        }
    }
}

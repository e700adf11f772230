namespace SoldeNia.WPF.Shared.TagBox
{
    /// <summary>
    /// What a template may hold: several folders or one name, with or without a file extension.
    /// </summary>
    public enum TagPathValidationMode
    {
        /// <summary>Folders separated by slashes.</summary>
        Directory,
        /// <summary>Folders separated by slashes, no dots.</summary>
        DirectoryOnly,
        /// <summary>One name.</summary>
        File,
        /// <summary>One name, no dots.</summary>
        FileNameOnly,
        /// <summary>Folders separated by slashes; names may have extensions.</summary>
        PathSegmentsWithExtensions,
        /// <summary>One name, which may have an extension.</summary>
        SingleSegmentWithExtensions,
    }
}

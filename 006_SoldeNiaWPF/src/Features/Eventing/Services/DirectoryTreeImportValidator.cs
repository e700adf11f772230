using SoldeNia.WPF.Features.Eventing.Models;
using System.IO;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    /// <summary>
    /// Checks an imported project plan before any folder of it is created: every folder name must
    /// be a valid file name, every folder path must stay below the root and be shorter than 260
    /// characters, and no folder may hold two children whose names differ only in case.
    /// </summary>
    public sealed class DirectoryTreeImportValidator
    {
        public const int MaxPathLength = 260;

        public ProjectPlanValidationResult Validate(IEnumerable<DirectoryNode> nodes, string rootPath)
        {
            ArgumentNullException.ThrowIfNull(nodes);
            ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);

            var result = new ProjectPlanValidationResult();
            var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            ValidateSiblings(nodes.Where(x => x is not null).ToList(), root, result);
            return result;
        }

        private static void ValidateSiblings(List<DirectoryNode> siblings, string root, ProjectPlanValidationResult result)
        {
            foreach (var duplicate in siblings.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            {
                result.Errors.Add($"'{duplicate.Key}' appears more than once in the same folder.");
            }

            foreach (var node in siblings)
            {
                var fullPath = node.Directory.FullName;
                if (node.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    result.Errors.Add($"'{node.Name}' contains characters that are not allowed in a folder name.");
                }
                else if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    result.Errors.Add($"'{fullPath}' is outside the project root.");
                }
                else if (fullPath.Length >= MaxPathLength)
                {
                    result.Errors.Add($"'{fullPath}' exceeds 260 characters.");
                }

                ValidateSiblings(node.Children.Where(x => x is not null).ToList(), root, result);
            }
        }
    }
}

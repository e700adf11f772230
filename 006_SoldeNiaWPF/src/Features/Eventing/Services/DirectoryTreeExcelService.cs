/*
 * Converts a tree of DirectoryNode objects to and from one Excel worksheet where each row is a
 * folder path, one name per column, and can create on disk the folders such a tree describes.
 * Export walks each root depth-first and writes the chain of names from that root down to every
 * node as its own row, so a parent's row always comes before its children's rows. Import reads the
 * first worksheet row by row. It treats a cell's column as its depth and hangs each name under the
 * nearest node one column to its left, found on the same row or remembered from an earlier row.
 * ImportValidated rejects a sheet with no non-blank cell and then hands off to Import, and
 * CreateDirectoriesFromPlan turns the resulting tree into folders.
 */
using OfficeOpenXml;
using SoldeNia.WPF.Features.Eventing.Models;
using System.Collections.ObjectModel;
using System.IO;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    public sealed class DirectoryTreeExcelService
    {
        public DirectoryTreeExcelService()
        {
        }

        /// <summary>
        /// Creates folders pre-order, so each parent exists before its children are visited. Null
        /// children are skipped.
        /// </summary>
        public static void CreateDirectoriesFromPlan(DirectoryNode node)
        {
            if (node is null)
                throw new ArgumentNullException(nameof(node));

            // Directory.CreateDirectory does nothing for a folder that already exists, so a stale
            // cached Exists value only costs a redundant call.
            if (!node.Directory.Exists)
            {
                Directory.CreateDirectory(node.Directory.FullName);
            }

            foreach (var child in node.Children.Where(x => x is not null))
            {
                CreateDirectoriesFromPlan(child);
            }
        }

        public void Export(string filePath, IEnumerable<DirectoryNode> rootNodes)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
            ArgumentNullException.ThrowIfNull(rootNodes);

            // The rows are materialised once so they can be counted and indexed by position.
            var rows = FlattenExplicitRows(rootNodes).ToList();
            var maxColumns = rows.Count == 0 ? 0 : rows.Max(x => x.Length);

            using var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("ProjectPlan");

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];

                for (int columnIndex = 0; columnIndex < row.Length; columnIndex++)
                {
                    // Excel cells are 1-based, so the indexes are shifted by one. For example,
                    // rows [Site] and [Site, Pump] give A1 = Site, A2 = Site and B2 = Pump.
                    worksheet.Cells[rowIndex + 1, columnIndex + 1].Value = row[columnIndex];
                }
            }

            // Auto-fits only the used range, so each column widens to its longest name.
            worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

            package.SaveAs(new FileInfo(filePath));
        }

        public ObservableCollection<DirectoryNode> Import(string filePath, string? rootBasePath = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

            if (!File.Exists(filePath))
                throw new FileNotFoundException("Excel file not found.", filePath);

            using var package = new ExcelPackage(new FileInfo(filePath));
            var worksheet = package.Workbook.Worksheets.FirstOrDefault()
                ?? throw new InvalidOperationException("Worksheet 'ProjectPlan' was not found.");

            var roots = new ObservableCollection<DirectoryNode>();

            if (worksheet.Dimension is null)
                return roots;

            // Maps each depth to the node most recently placed in that column on an earlier row.
            // Entries deeper than a row's deepest name are dropped, so a later, shallower row
            // cannot attach under a branch that has ended.
            var lastParentByDepth = new Dictionary<int, DirectoryNode>();

            for (int rowIndex = 1; rowIndex <= worksheet.Dimension.Rows; rowIndex++)
            {
                var createdThisRow = new Dictionary<int, DirectoryNode>();
                var deepestDepthInRow = -1;
                 
                for (int columnIndex = 1; columnIndex <= worksheet.Dimension.Columns; columnIndex++)
                {
                    var name = worksheet.Cells[rowIndex, columnIndex].Text?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(name))  
                    {                                       continue; }
                    // An root directory should already exist.  This is the primary parent node.
                    var depth = columnIndex - 1;
                    deepestDepthInRow = Math.Max(deepestDepthInRow, depth);

                    DirectoryNode? parent = null;

                    // A node to the left on the same row wins over earlier rows. With neither, for
                    // example column A on any row or a name after an empty first column, parent
                    // stays null and the name becomes a root. Trace: row 1 "Site"; row 2
                    // "Site","Pump"; row 3 blank A, "Valve" in B. Valve has no same-row parent, so
                    // lastParentByDepth[0] = Site becomes its parent.
                    if (createdThisRow.TryGetValue(depth - 1, out var currentRowParent))
                    {
                        parent = currentRowParent;
                    }
                    else if (lastParentByDepth.TryGetValue(depth - 1, out var lastRowParent))
                    {
                        parent = lastRowParent;
                    }

                    // Repeated names merge into the existing node, so full-path rows as written by
                    // Export do not duplicate their ancestors.
                    var node = FindOrCreateNode(roots, parent, name, rootBasePath);
                    createdThisRow[depth] = node;
                }

                // A blank row leaves the remembered parents untouched.
                if (deepestDepthInRow >= 0)
                {
                    foreach (var (depth, node) in createdThisRow)
                        lastParentByDepth[depth] = node;

                    foreach (var depth in lastParentByDepth.Keys.Where(x => x > deepestDepthInRow)
                                                                .ToList())
                        lastParentByDepth.Remove(depth);
                }
            }

            return roots;
        }
        /// <summary>
        /// Opens the file once only to look for a non-blank cell, then Import opens it again.
        /// Unlike Import, an empty sheet here throws instead of returning an empty collection.
        /// </summary>
        public ObservableCollection<DirectoryNode> ImportValidated(string filePath, string? rootBasePath = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

            if (!File.Exists(filePath))
                throw new FileNotFoundException("Excel file not found.", filePath);

            using var package = new ExcelPackage(new FileInfo(filePath));
            var worksheet = package.Workbook.Worksheets.FirstOrDefault()
                ?? throw new InvalidOperationException("The workbook does not contain a worksheet.");

            if (worksheet.Dimension is null)
                throw new InvalidOperationException("The worksheet is empty.");

            var hasAnyData = false;

            for (int rowIndex = 1; rowIndex <= worksheet.Dimension.Rows; rowIndex++)
            {
                for (int columnIndex = 1; columnIndex <= worksheet.Dimension.Columns; columnIndex++)
                {
                    if (!string.IsNullOrWhiteSpace(worksheet.Cells[rowIndex, columnIndex].Text))
                    {
                        hasAnyData = true;
                        // This break ends only the column loop. The check below then ends the row
                        // loop at the first non-blank cell.
                        break;
                    }
                }

                if (hasAnyData)
                    break;
            }

            if (!hasAnyData)
                throw new InvalidOperationException("The worksheet does not contain any directory rows.");

            return Import(filePath, rootBasePath);
        }
        /// <summary>
        /// Examples: with a parent at C:\Plans\Site and name Pump, the result is
        /// C:\Plans\Site\Pump. A root with rootBasePath C:\Plans gives C:\Plans\Site. With no base,
        /// the bare name is resolved later by DirectoryInfo against the current working directory.
        /// </summary>
        private static string BuildFullPath(DirectoryNode? parent, string name, string? rootBasePath)
        {
            if (parent is not null)
                return Path.Combine(parent.Directory.FullName, name);

            if (!string.IsNullOrWhiteSpace(rootBasePath))
                return Path.Combine(rootBasePath, name);

            return name;
        }

        private static DirectoryNode FindOrCreateNode(
            ObservableCollection<DirectoryNode> roots,
            DirectoryNode? parent,
            string name,
            string? rootBasePath)
        {
            var siblings = parent?.Children ?? roots;

            // Matching ignores case, so "pump" and "Pump" under one parent become a single node.
            var existing = siblings.FirstOrDefault(x =>
                string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

            if (existing is not null)
                return existing;

            var fullPath = BuildFullPath(parent, name, rootBasePath);
            var directoryInfo = new DirectoryInfo(fullPath);
            var newNode = new DirectoryNode(directoryInfo);
            // The new node starts with an empty child list, so only the sheet's rows fill it.
            newNode.Children.Clear();
            siblings.Add(newNode);
            return newNode;
        }

        private static IEnumerable<string[]> FlattenExplicitRows(IEnumerable<DirectoryNode> roots)
        {
            foreach (var root in roots)
            {
                foreach (var row in FlattenExplicitRowsRecursive(root, []))
                {
                    yield return row;
                }
            }
        }

        /// <summary>
        /// Each child gets its own copy of the path, so siblings never see each other's names. A
        /// node Site with children Pump and Valve yields [Site], [Site, Pump] and [Site, Valve].
        /// </summary>
        private static IEnumerable<string[]> FlattenExplicitRowsRecursive(DirectoryNode node, List<string> currentPath)
        {
            currentPath.Add(node.Name);
            yield return currentPath.ToArray();

            foreach (var child in GetRealChildren(node))
            {
                foreach (var row in FlattenExplicitRowsRecursive(child, new List<string>(currentPath)))
                {
                    yield return row;
                }
            }
        }
        private static IEnumerable<DirectoryNode> GetRealChildren(DirectoryNode node)
        {
            if (node is null) throw new ArgumentNullException(nameof(node));
            // Subfolders load lazily, so a branch that was never expanded is read here.
            node.LoadChildren();
            // Null entries are filtered out, so the recursion never receives a null node.
            return node.Children.Where(x => x is not null);
        }


    }
}

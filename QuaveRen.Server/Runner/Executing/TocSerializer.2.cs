/*
 * Builds a JSON table of contents and writes it to a secondary "toc" stream. It can work from two
 * sources. One is a SectionDocument's bookmarks, whose backslash-separated labels are merged into
 * a tree keyed by path segment. The other is a ".TOC" metadata dictionary, whose nested entries
 * carry layout areas that are converted from twips to inches. Both public overloads return null
 * when there is nothing to list, and otherwise pass a deferred JSON builder to the private
 * CreateJsonStream, which creates and opens the stream, runs the builder and writes its text.
 * Every node carries name, a zero-based page, location, size, kids and isLeaf.
 */
namespace QuaveRen.Server.Runner.Executing
{
    using System.Web.Script.Serialization;
    using GrapeCity.QuaveRen.Document;
    using GrapeCity.QuaveRen.Extensibility.Layout;
    using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
    using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Web;

    /// <summary>
    /// Toc serializer.
    /// </summary>
    internal static class TocSerializer
    {
        #region Constants and Fields

        /// <summary>
        /// The separator.
        /// </summary>
        private const char Separator = '\\';

        /// <summary>
        /// The twips per inch.
        /// </summary>
        private const double TwipsPerInch = 1440;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Creates a JSON streams.
        /// </summary>
        /// <param name="streamProvider">The stream provider.</param>
        /// <param name="document">The document.</param>
        /// <returns>The stream info</returns>
        public static StreamInfo CreateJsonStream(StreamProvider streamProvider, SectionDocument document)
        {
            if (streamProvider == null)
            {
                throw new ArgumentNullException("streamProvider");
            }

            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // no toc
            if (document.Bookmarks.Count == 0)
            {
                // No stream is created at all in this case, so callers must accept a null result.
                return null; 
            }

            // The JSON is built lazily inside the lambda, so it is only produced after the
            // secondary stream has been created and opened successfully.
            return CreateJsonStream(streamProvider, () => CreateTocJson(document));
        }

        private static string CreateTocJson(SectionDocument document)
        {
            object root = ExtractBookmarks(document);
            // Raising MaxJsonLength to int.MaxValue lifts the serializer's default length limit,
            // so a large bookmark tree does not make Serialize throw.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(root);
        }

        /// <summary>
        /// JavaScriptSerializer emits the public fields and properties, so the lowercase names
        /// name, page, location, size, kids and isLeaf become the JSON member names; the private
        /// child dictionary is not emitted.
        /// </summary>
        private class JsonTocTreeNode
        {
            public string name;
            public int page;
            public object location;
            public object size;

            /// <summary>
            /// An OrderedDictionary keyed by segment name makes kids come out in order of first
            /// appearance, and lets labels that share a prefix reuse one node.
            /// </summary>
            private readonly IOrderedDictionary _childs = new OrderedDictionary();

            public JsonTocTreeNode[] kids
            {
                get
                {
                    return this._childs.Values.Cast<JsonTocTreeNode>().ToArray();
                }
            }

            public bool isLeaf
            {
                get
                {
                    return this._childs.Count == 0;
                }
            }

            public void Add(JsonTocTreeNode node)
            {
                // Indexer assignment replaces an entry with the same name instead of throwing;
                // ProcessBookmarks only adds after Get has returned null.
                this._childs[node.name] = node;
            }

            public JsonTocTreeNode Get(string name)
            {
                // For a missing name the OrderedDictionary indexer gives null, which is what tells
                // ProcessBookmarks to create a node.
                return this._childs[name] as JsonTocTreeNode;
            }
        }

        /// <summary>
        /// The root node is only a container: its page, location and size are never emitted, only
        /// the document name and the root's kids.
        /// </summary>
        private static object ExtractBookmarks(this SectionDocument document)
        {
            if (document == null)
            {
                return null;
            }

            // Toc tree
            var root = new JsonTocTreeNode();

            foreach (Section.Bookmark bookmark in document.Bookmarks)
            {
                // PageNumber is converted to a zero-based index here; an out-of-range result is
                // tolerated later and yields zero coordinates.
                ProcessBookmarks(document, root, bookmark.Label, bookmark.Offset, bookmark.PageNumber - 1);
            }

            return new
                {
                    name = document.Name,
                    kids = root.kids
                };
        }

        /// <summary>
        /// Consumes one label segment per call and recurses on the remainder. For "Intro\Part 1",
        /// the first call finds or creates "Intro" under the root and recurses with "Part 1". That
        /// call creates the child, and the next call gets a null label and returns.
        /// </summary>
        private static void ProcessBookmarks(SectionDocument document, JsonTocTreeNode rootNode, string label, float offset, int pageIndex)
        {
            // Split bookmark into components
            if (string.IsNullOrEmpty(label))
            {
                return;
            }

            string first, last = null;

            // Only the first separator is split on; any deeper separators stay in last and are
            // handled by the next recursion level.
            int n = label.IndexOf(Separator);
            if (n == -1)
            {
                first = label;
            }
            else
            {
                first = label.Substring(0, n);
                last = label.Substring(n + 1);
            }

            // Find node in Toc tree
            JsonTocTreeNode node = rootNode.Get(first);
            // Position data is set only when a node is first created. If "A\x" on page 3 comes
            // before "A\y" on page 5, node A keeps page index 2.
            if (node == null)
            {
                // An invalid index still ends up stored in page, but location and size stay all
                // zero.
                bool isValidPageIndex = pageIndex >= 0 && pageIndex < document.Pages.Count;
                int x = 0;
                int y = 0;
                var pageWidth = 0;
                var pageHeight = 0;

                if (isValidPageIndex)
                {
                    Section.Page page = document.Pages[pageIndex];
                    // x is always 0 and the width is the full page width. The height runs from the
                    // truncated offset to the page bottom, so a page height of 11000 with an
                    // offset of 2500 gives 8500.
                    y = (int)offset;
                    pageWidth = (int)page.Width;
                    pageHeight = (int)(page.Height - offset);
                }

                
                var newNode = new JsonTocTreeNode
                {
                    name = first,
                    page = pageIndex,
                    location = new { x, y },
                    size = new { width = pageWidth, height = pageHeight }
                };
                rootNode.Add(newNode);
                node = newNode;
            }

            // Go deeper
            ProcessBookmarks(document, node, last, offset, pageIndex);
        }

        /// <summary>
        /// Creates a JSON streams.
        /// </summary>
        /// <param name="streamProvider">The stream provider.</param>
        /// <param name="metadata">The metadata.</param>
        /// <returns>The stream info</returns>
        public static StreamInfo CreateJsonStream(StreamProvider streamProvider, IMetadataDictionary metadata)
        {
            if (streamProvider == null)
            {
                throw new ArgumentNullException("streamProvider");
            }

            // The as cast yields null when the ".TOC" entry is missing or is not a dictionary,
            // which leads to the early return below.
            var toc = metadata.IfNotNull(ds => ds[".TOC"] as IMetadataDictionary);

            // no toc
            if (toc == null)
            {
                return null;
            }

            return CreateJsonStream(streamProvider, () => CreateTocJson(toc));
        }

        private static string CreateTocJson(IMetadataDictionaryEntry bookmarks)
        {
            var root = new
                {
                    name = "$root",
                    kids = ExtractBookmarks(bookmarks).ToArray()
                };

            // When no entry had a layout area, null is returned. The stream has already been
            // created by then, and writing null content leaves it empty.
            if (root.kids.Length == 0)
            {
                return null;
            }

            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(root);
        }

        /// <summary>
        /// Entries without a layout area are skipped together with their whole subtree. ToArray on
        /// the recursive call materializes the children so that isLeaf can be computed.
        /// </summary>
        private static IEnumerable<object> ExtractBookmarks(IMetadataDictionaryEntry tocEntry)
        {
            var tocDictionary = tocEntry as IMetadataDictionary;
            if (tocDictionary == null)
            {
                yield break;
            }

            foreach (IMetadataDictionaryEntry entry in tocDictionary)
            {
                ILayoutArea layoutArea = entry.LayoutArea;
                if (layoutArea != null)
                {
                    // Dividing by 1440, the number of twips in an inch, turns Left = 2880 into x =
                    // 2.0. Unlike the document path, the values stay doubles.
                    double x = layoutArea.Left / TwipsPerInch;
                    double y = layoutArea.Top / TwipsPerInch;
                    double width = layoutArea.Width / TwipsPerInch;
                    double height = layoutArea.Height / TwipsPerInch;
                    object[] childs = ExtractBookmarks(entry).ToArray();
                    yield return new
                        {
                            name = entry.Name,
                            page = entry.LayoutArea.Page.PageNumber - 1,
                            location = new { x, y },
                            size = new { width, height },
                            kids = childs,
                            isLeaf = childs.Length == 0
                        };
                }
            }
        }

        /// <summary>
        /// Json stream creation.
        /// </summary>
        /// <param name="streamProvider">The stream provider.</param>
        /// <param name="getJson">The function to generate JSON-string</param>
        /// <returns>The stream info</returns>
        private static StreamInfo CreateJsonStream(StreamProvider streamProvider, Func<string> getJson)
        {
            if (streamProvider == null)
            {
                throw new ArgumentNullException("streamProvider");
            }

            // A null StreamInfo or an unusable stream is turned into an InvalidOperationException
            // rather than a silent null result.
            StreamInfo streamInfo = streamProvider.CreateSecondaryStream("toc", "application/json", "json");
            if (streamInfo == null)
            {
                throw new InvalidOperationException("Cannot create secondary stream.");
            }

            Stream stream = streamInfo.OpenStream();
            if (stream == null || !stream.CanWrite)
            {
                throw new InvalidOperationException("Invalid stream.");
            }

            // The stream is disposed by both the outer using and the StreamWriter; disposing a
            // Stream twice is harmless. If getJson throws, the stream is still closed, but the
            // StreamInfo already exists.
            using (stream)
            {
                using (var writer = new StreamWriter(stream))
                {
                    string content = getJson();
                    writer.Write(content);
                }
            }

            return streamInfo;
        }

        #endregion
    }
}

/*
 * Mutable struct carrying a document name, its stream and a future-DOCX flag.
 */
using System.IO;

namespace Telvovio.Documents
{
    public struct GDocumentCheckContext
    {
        public string name;
        public Stream Stream;
        public bool futureDocxDocument;
    }
}

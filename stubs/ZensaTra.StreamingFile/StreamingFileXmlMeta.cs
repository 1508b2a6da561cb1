// Replacement of the maker's ZensaTra.StreamingFile library (not available): the description of
// the generating program, written as XML at the head of a stream file.
namespace ZensaTra.StreamingFile {
    public class StreamingFileXmlMeta {
        public string GeneratorName { get; set; }
        public int GeneratorVersion { get; set; }
    }
}

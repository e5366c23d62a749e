/*
 * A property bag describing one file-extension registration: its ProgId, its description and the
 * executable that opens it.
 */
namespace GalneNo.Utilites
{
    public class FileAssociation
    {
        public string Extension { get; set; }
        public string ProgId { get; set; }
        public string FileTypeDescription { get; set; }
        public string ExecutableFilePath { get; set; }
    }
}

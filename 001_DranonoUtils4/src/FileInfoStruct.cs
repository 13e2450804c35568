/*
 * Value type pairing a file name with its size held as a long.
 */
namespace Dranono.Utils4
{
    struct FileInfoStruct
    {
        public string FileName;
        public long   FileSize;
    }
}

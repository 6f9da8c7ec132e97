/*
 * File access by path: an existence check plus whole-file byte read and write.
 */
namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    internal interface IFileStorage
    {
        bool FileExists(string path);

        byte[] ReadFileData(string path);

        void WriteFileData(string path, byte[] data);
    }
}

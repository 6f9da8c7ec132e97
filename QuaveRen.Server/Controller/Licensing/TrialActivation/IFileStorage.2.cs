namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    /// <summary>
    /// Defines methods to control data stored in a file.
    /// </summary>
    internal interface IFileStorage
    {
        /// <summary>
        /// Determines whether the specified file exists.
        /// </summary>
        /// <param name="path">The path to the file.</param>
        /// <returns>True if the caller has the required permissions and path contains the name of an existing file; otherwise, false. This method also returns false if the parameter is null, an empty string ("") or an invalid path.</returns>
        bool FileExists(string path);

        /// <summary>
        /// Reads the data stored in a file to a byte array.
        /// </summary>
        /// <param name="path">The path to the file to read.</param>
        /// <returns>A byte array containing the data read from a file.</returns>
        byte[] ReadFileData(string path);

        /// <summary>
        /// Creates a new file, writes the byte array data to the file, and then closes the file. 
        /// If the target file already exists, it is overwritten.
        /// </summary>
        /// <param name="path">The file to write to.</param>
        /// <param name="data">The bytes to write to the file.</param>
        void WriteFileData(string path, byte[] data);
    }
}

/*
 * Packs a model's XML into a zip with a single entry and unpacks such a zip back into raw bytes.
 * Problems are reported through a ValidationResult rather than thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Management
{
    internal static class SemanticModelCompression
    {
        internal static MemoryStream ZipModel(MemoryStream modelStream, string modelName)
        {
            MemoryStream outStr = new MemoryStream();
            // leaveOpen is true so outStr survives disposal of the archive, which is when the
            // zip's directory is written. Only after that is the stream rewound to 0 for the
            // caller.
            using (var archive = new ZipArchive(outStr, ZipArchiveMode.Create, true))
            {
                ZipArchiveEntry modelFile = archive.CreateEntry(modelName + ".xml");
                using (Stream zipEntryStream = modelFile.Open())
                {
                    // Copying starts at modelStream's current position, so a caller that has
                    // already read it must rewind it first.
                    modelStream.CopyTo(zipEntryStream);
                }
            }
            outStr.Flush();
            outStr.Seek(0, SeekOrigin.Begin);
            return outStr;
        }

        internal static ValidationResult UnzipModel(ref byte[] data)
        {
            var result = new ValidationResult();
            // Only data that starts with the zip signature "PK" is unpacked; anything else comes
            // back unchanged with an empty result.
            if (data.Length > 1 && data[0] == 'P' && data[1] == 'K')
            {
                try
                {
                    using (ZipArchive archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                    {
                        if (archive.Entries.Count != 1)
                        {
                            result.HasFatalErrors = true;
                            result.Errors.Add("Unable to extract model from datamodel file. DataModel zip file must contain only one entry with model XML file.");
                            return result;
                        }
                        MemoryStream ms = new MemoryStream();
                        using (Stream s = archive.Entries[0].Open())
                        {
                            s.CopyTo(ms);
                        }
                        ms.Flush();
                        ms.Close();
                        // data is replaced only after the entry has been read in full, so on any
                        // error the caller keeps the original bytes.
                        data = ms.ToArray();
                    }
                }
                catch (Exception)
                {
                    result.HasFatalErrors = true;
                    result.Errors.Add("Unable to extract model from datamodel file.");
                }
            }
            return result;
        }
    }
}

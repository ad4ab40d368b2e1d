/*
 * Writes output files to disk, either by copying a source file or by writing text. Each method
 * acts only when overwrite is requested or the destination does not exist yet. Before writing,
 * each creates the destination's parent directory, and each returns true only when it actually
 * wrote.
 */
using System.IO;
using System.Threading.Tasks;

namespace Radzen.Server
{
    public class DefaultTemplateWriter : ITemplateWriter
    {
        public bool CopyFile(string source, string dest, bool overwrite)
        {
            if (overwrite || !File.Exists(dest))
            {
                Ensure(dest);

                // The overwrite flag is passed on, so File.Copy replaces an existing file only in
                // the overwrite case; the check above already rules out the other case.
                File.Copy(source, dest, overwrite);

                return true;
            }

            return false;
        }

        public async Task<bool> WriteFileAsync(string dest, string contents, bool overwrite)
        {
            var exists = File.Exists(dest);

            if (overwrite || !exists)
            {
                Ensure(dest);

                await File.WriteAllTextAsync(dest, contents);

                return true;
            }

            return false;
        }

        private static void Ensure(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }
    }
}

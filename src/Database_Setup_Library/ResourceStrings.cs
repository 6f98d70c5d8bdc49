/*
 * Both readers fetch a manifest resource of this assembly by its exact name through GetResource.
 * StreamReader decodes the script into one string, and the tool is copied whole into a byte array.
 */
using System.IO;

namespace Database_Setup_Library
{
    /// <summary>
    /// Reads the files embedded in this library: the database script and the HASP tool.
    /// </summary>
    public static class ResourceStrings
    {
        public static string GetDatabaseScript()
        {
            using (StreamReader reader = new StreamReader(GetResource("time_attendance.sql")))
            {
                return reader.ReadToEnd();
            }
        }

        public static byte[] GetHaspTool()
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (Stream stream = GetResource("HaspTool.exe"))
                {
                    // The inner using closes the resource stream before ToArray copies the
                    // collected bytes out.
                    stream.CopyTo(memory);
                }

                return memory.ToArray();
            }
        }

        private static Stream GetResource(string name)
        {
            return typeof(ResourceStrings).Assembly.GetManifestResourceStream(name);
        }
    }
}

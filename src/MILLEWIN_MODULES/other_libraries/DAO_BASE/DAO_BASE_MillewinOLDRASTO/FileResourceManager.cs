/*
 * Reads text resources from the xslt folder under the application base directory as UTF-8, and
 * returns an empty string when the file is absent. add and remove store nothing and return true.
 */
using System;
using System.Text;
using Millennium.Millewin.Contract;
using System.IO;

namespace DAO_BASE
{
    public class FileResourceManager : IResourceManager
    {

        public string getResource(string key)
        {
            string xsltPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("xslt", key));
            if (File.Exists(xsltPath))
                return File.ReadAllText(xsltPath, Encoding.UTF8);
            else
                return string.Empty;
            
        }

        public bool remove(string key)
        {
            return true;
        }

        public bool add(string key, string value, bool replace = false)
        {
            return true;
        }
    }
}

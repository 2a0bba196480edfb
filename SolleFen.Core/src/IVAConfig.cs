/*
 * Holds an IVA preset as four text lines: a version marker, a name, a description and the config
 * bytes in Base64. IVAConfigBase reads those lines through properties that return placeholders
 * when IsValid is false, and its setters write only when exactly four lines exist. IVAConfigFile
 * loads an existing file if its size and format pass the checks; a missing path instead starts
 * four empty lines under a new unique file name. write stamps the version marker and saves the
 * lines to Location or to a given path.
 */
using System;
using System.IO;
using System.Linq;

namespace SolleFen.Core
{
    public class IVAConfigBase
    {
        /// <summary>
        /// This is the config byte limit, 18432 bytes. Reading allows its Base64 length and 1024
        /// more bytes of file for the text lines.
        /// </summary>
        protected const int maxConfigLength = 18 * 1024;
        /// <summary>
        /// Index 0 is the version marker, 1 the name, 2 the description and 3 the Base64 config.
        /// </summary>
        protected string[] _lines;
        protected string IVAVERSIONCHECKSTRING = "IVA-FILE-FORMAT_v1"; //Due to versionning, the string is changed for different versions

        public string Name { get
            {
                if(IsValid)
                {
                    return _lines[1];
                }
                return "NotSet";
            }
            set
            {
                // Setters check the line count rather than IsValid, so a file read with any other
                // number of lines ignores them.
                if (_lines?.Count() == 4)
                {
                    _lines[1] = value;
                }
            }
         }
        public string Description { get
            {
                if (IsValid)
                {
                    return _lines[2];
                }
                return "NotSet";
            }
            set
            {
                if (_lines?.Count() == 4)
                {
                    _lines[2] = value;
                }
            }
        }
        public byte[] Config { get
            {
                if (IsValid)
                {
                    return Convert.FromBase64String(_lines[3] ?? "");
                }
                // An invalid preset returns a one-byte array instead of null.
                return new byte[1];
            }
            set
            {
                // The comparison is strict, so a config of exactly 18432 bytes is ignored, and an
                // oversized value is dropped without an error; a null value throws.
                if (_lines?.Count() == 4 && value.Count() < maxConfigLength)
                {
                    _lines[3] = Convert.ToBase64String(value);
                }
            }
        }
        public bool IsValid { get; protected set; }
        public string Error { get; protected set; }
    }


    public class IVAConfigFile : IVAConfigBase
    {
        public string Location { get; private set; }

        public IVAConfigFile(string location)
        {
            Location = location;
            IsValid = false;
            if (File.Exists(Location))
            {
                if(read())
                {
                    IsValid = true;
                }
            }
            else
            {
                //Create an empty base
                _lines = new string[4];
                // The Guid and extension are appended directly, so the given location must end
                // with a directory separator for the file to land inside that directory.
                Location = Location + Guid.NewGuid().ToString() + ".iva";
                IsValid = true;
            }
        }

        public void close()
        {
            if (_lines != null)
            {
                _lines = null;
            }
        }

        private bool read()
        {
            // Size cap: (18432 + 2) / 3 * 4 is 24576 Base64 characters, plus 1024, for 25600
            // bytes; larger files are not read.
            if(File.Exists(Location) && (new FileInfo(Location).Length <= (maxConfigLength + 2) / 3 * 4 + 1024))
            {
                _lines = File.ReadAllLines(Location);
                // Requires exactly four lines with the version marker first; otherwise _lines
                // keeps what was read and the preset stays invalid.
                if (_lines.Count() == 4 && _lines[0] == IVAVERSIONCHECKSTRING)
                {
                    IsValid = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An empty location writes to Location. Exceptions from the path or the file system end up
        /// in Error with a false return. With no four lines, nothing is written and true is still
        /// returned.
        /// </summary>
        public bool write(string location ="")
        {
            if (_lines?.Count() == 4)
            {
                _lines[0] = IVAVERSIONCHECKSTRING;
                string loc = Location;
                if(location != "")
                {
                    loc = location;
                }
                try
                {
                    // CreateDirectory succeeds when the directory already exists, so the Exists
                    // check normally passes after it.
                    Directory.CreateDirectory(Path.GetDirectoryName(loc));
                    if (Directory.Exists(Path.GetDirectoryName(loc)))
                    {
                        File.WriteAllLines(loc, _lines);
                    }
                    else
                    {
                        Error = "Can't write IVA Config preset to " + loc;
                        return false;
                    }
                } catch (Exception e)
                {
                    Error = e.Message;
                    return false;
                }
            }           
            return true;
        }
    }
}

namespace ProXStreamFirmwareUpdateTool
{
    class VersionData
    {
        private const char Delimiter = '.';
        private const int Error = -1;

        public int Major1Version { get; set; }

        public int Major2Version { get; set; }

        public int MinorVersion { get; set; }

        public int VendorVersion { get; set; }

        public bool HasData
        {
            get
            {
                if ((Major1Version == Error) ||
                    (Major2Version == Error) ||
                    (MinorVersion == Error) ||
                    (VendorVersion == Error))
                {
                    return false;
                }

                return true;
            }
        }

        public string Version
        {
            get
            {
                return Major1Version.ToString() + Delimiter +
                    Major2Version.ToString() + Delimiter +
                    MinorVersion.ToString() + Delimiter +
                    VendorVersion.ToString();
            }
            set
            {
                // Extra parts beyond four are ignored, fewer than four throw
                // IndexOutOfRangeException, and a non-numeric part throws FormatException.
                var vers = value.Split(new char[] { Delimiter });
                Major1Version = int.Parse(vers[0]);
                Major2Version = int.Parse(vers[1]);
                MinorVersion = int.Parse(vers[2]);
                VendorVersion = int.Parse(vers[3]);
            }
        }

        public VersionData(string version)
        {
            Version = version;
        }

        public VersionData()
        {
            Major1Version = Error;
            Major2Version = Error;
            MinorVersion = Error;
            VendorVersion = Error;
        }
    }
}

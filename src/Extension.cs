using System;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public static class Extension
    {
        /// <summary>
        /// Comapres this version with the target version<br/>
        /// eg. <br/>
        /// 1.0.0.0.Validate("&gt;=", "8.832.1"), will return false<br/>
        /// 1.0.0.0.Validate("=", "8.832.1"), will return false<br/>
        /// 8.832.0.0.Validate("=", "8.832.2"), will return false<br/>
        /// 8.833.0.0.Validate("&gt;=", "8.832.1"), will return true<br/>
        /// 8.833.0.0.Validate("&lt;=", "8.832.1"), will return false<br/>
        /// An unknown or empty option is treated as "=".<br/>
        /// </summary>
        /// <param name="version">This version</param>
        /// <param name="sOption">&gt;=, &lt;=, =, &gt;, &lt;</param>
        /// <param name="sTargetVersion"></param>
        public static bool Validate(this System.Version version, string sOption, string sTargetVersion)
        {
            bool bReturn = false;
            // Any option outside the five supported ones falls back to an exact-equality check
            // instead of throwing.
            if (string.IsNullOrEmpty(sOption) || (sOption != ">=" && sOption != "<=" && sOption != "="
                && sOption != ">" && sOption != "<"))
            {
                //default
                sOption = "=";
            }

            if (string.IsNullOrEmpty(sTargetVersion))
            {
                sTargetVersion = "0.0.0.0";
            }

            // Version.Parse needs at least major and minor, so "8" is turned into "8.0".
            if (!sTargetVersion.Contains("."))
            {
                sTargetVersion += ".0";
            }

            // Missing build or revision parts count as 0 on both sides, so "8.832.1" equals 8.832.1.0.
            sTargetVersion = Normalize(Version.Parse(sTargetVersion)).ToString();
            version = Normalize(version);

            switch (sOption)
            {
                case ">":
                    bReturn = version > Version.Parse(sTargetVersion);
                    break;
                case ">=":
                    bReturn = version >= Version.Parse(sTargetVersion);
                    break;
                case "<":
                    bReturn = version < Version.Parse(sTargetVersion);
                    break;
                case "<=":
                    bReturn = version <= Version.Parse(sTargetVersion);
                    break;
                case "=":
                    bReturn = version == Version.Parse(sTargetVersion);
                    break;
            }

            return bReturn;
        }

        private static Version Normalize(Version v)
        {
            if (v == null)
            {
                return null;
            }
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }
}

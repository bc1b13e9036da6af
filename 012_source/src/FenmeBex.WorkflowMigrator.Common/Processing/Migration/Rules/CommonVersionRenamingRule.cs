/*
 * Recognizes and parses a version tag placed just before a file's extension, as
 * name.vMAJOR.MINOR.ext, and builds that suffix from given numbers. The extension is stripped
 * before matching, so the tag must be followed by one: Workflow.v1.0 alone loses .0 and does not
 * match.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Handles filenames like {FileName}.vN.M.{Extension}
    ///  .../Workflow.v1.0.xaml has version 1.0.
    /// 
    /// For cases which there is no version number (.../Workflow.xaml),
    /// parsing throws an ArgumentException.
    /// </summary>
    public class CommonVersionRenamingRule : VersionRenamingRule
    {
        public CommonVersionRenamingRule()
        {
            // The pattern must end at the string's end and the first group is greedy, so
            // a.v1.0.v2.3 yields the name a.v1.0 with version 2.3.
            Regex = new Regex(@"(.+)\.v(\d+)\.(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.RightToLeft);
        }

        public Regex Regex { get; }



        public override string GetSuffixString(int major, int minor)
        {
            return string.Format(".v{0}.{1}", major, minor);
        }

        public override bool HasVersion(string filename)
        {
            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
            return Regex.IsMatch(filenameWithoutExtension);
        }

        public override void ParseVersionFromFilename(string filename, out int major, out int minor)
        {
            // The parsed base name is discarded, and only the numbers are returned.
            string dmy;
            ParseVersionFromFilename(filename, out dmy, out major, out minor);
        }

        public override void ParseVersionFromFilename(string filename, out string originalName, out int major, out int minor)
        {
            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
            var extension = Path.GetExtension(filename);
            var matches = Regex.Match(filenameWithoutExtension);

            // A successful match holds the whole-match group plus the three captures, four groups
            // in all.
            if (matches.Groups.Count != 4)
                throw new ArgumentException("The filename '" + filename + "' doesn't contain any version number.");

            // Original name without version information
            originalName = matches.Groups[1].Value;
            // Tracing Workflow.v1.0.xaml gives Workflow, 1 and 0, and the name is rebuilt as
            // Workflow.xaml. A base made only of spaces passes the pattern but is rejected here.
            if (string.IsNullOrWhiteSpace(originalName))
                throw new ArgumentException("The filename '" + filename + "' doesn't contain original filename.");
            // The extension is re-appended so that the result names the unversioned file. The
            // checks that follow reject digit runs too large for int, such as v99999999999.0.
            originalName = originalName + extension;

            // Major version number.
            if (!int.TryParse(matches.Groups[2].Value, out major))
                throw new ArgumentException("The filename '" + filename + "' has invalid major version number.");

            // Minor version number.
            if (!int.TryParse(matches.Groups[3].Value, out minor))
                throw new ArgumentException("The filename '" + filename + "' has invalid minor version number.");
        }
    }

}

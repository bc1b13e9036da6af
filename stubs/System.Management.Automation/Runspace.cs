// Stand-in for Windows PowerShell's runspaces and pipelines: each script is a pipeline of the commands of the
// snap-ins added (here SharePoint's), run one after another. Not the real product.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace()
        {
            RunspaceConfiguration = new RunspaceConfiguration();
        }

        public RunspaceConfiguration RunspaceConfiguration { get; private set; }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public void Dispose()
        {
        }
    }

    public class RunspaceConfiguration
    {
        internal readonly List<SharePointSnapIn> SnapIns = new List<SharePointSnapIn>();

        internal RunspaceConfiguration()
        {
        }

        /// <summary>Adds a snap-in; only SharePoint's (Microsoft.SharePoint.PowerShell) is here.</summary>
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (!string.Equals(name, SharePointSnapIn.Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new PSSnapInException(string.Format("The Windows PowerShell snap-in '{0}' is not installed on this computer.", name));
            }

            SnapIns.Add(new SharePointSnapIn());
            return new PSSnapInInfo(SharePointSnapIn.Name);
        }
    }

    public class PSSnapInInfo
    {
        internal PSSnapInInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Command
    {
        internal Command(string commandText)
        {
            CommandText = commandText;
        }

        public string CommandText { get; private set; }
    }

    public class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents));
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new CommandCollection();
        }

        public CommandCollection Commands { get; private set; }

        /// <summary>Runs each script: its commands, separated by |, each given the objects of the one before.</summary>
        public Collection<PSObject> Invoke()
        {
            List<PSObject> output = new List<PSObject>();
            foreach (Command script in Commands)
            {
                List<PSObject> objects = new List<PSObject>();
                foreach (string command in script.CommandText.Split('|'))
                {
                    string[] words = Regex.Matches(command, "\"([^\"]*)\"|'([^']*)'|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).ToArray();
                    objects = Run(words[0], words.Skip(1).ToArray(), objects);
                }

                output.AddRange(objects);
            }

            return new Collection<PSObject>(output);
        }

        public void Dispose()
        {
        }

        private List<PSObject> Run(string name, string[] args, List<PSObject> input)
        {
            if (string.Equals(name, "Select", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Select-Object", StringComparison.OrdinalIgnoreCase))
            {
                string[] selected = string.Join(" ", args).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return input.Select(o => new PSObject(selected.Select(s => o.Properties[s] ?? new PSPropertyInfo(s, () => null)))).ToList();
            }

            foreach (SharePointSnapIn snapIn in runspace.RunspaceConfiguration.SnapIns)
            {
                List<PSObject> output = snapIn.Run(name, args);
                if (output != null)
                {
                    return output;
                }
            }

            throw new RuntimeException(string.Format("The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program.", name));
        }
    }
}

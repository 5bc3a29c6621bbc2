/*
 * Parses the command line against a Docopt usage text and exposes the result as typed properties.
 * The constructor runs the parse once and keeps the key-to-value map that every property then
 * reads. Command words come back as booleans, options are null-checked before being read, and
 * argument values come back as strings.
 */
using System.Collections.Generic;
using DocoptNet;

namespace CharmInstallationManager
{
    public class MainArgs
    {
        /// <summary>
        /// Docopt builds its parser from this text, so each command word, &lt;argument&gt;,
        /// upper-case argument and option written here becomes a key in the parsed map. Because
        /// --set is not listed under Options, it is parsed as a flag, and VALUE becomes its own
        /// positional key.
        /// </summary>
        public const string USAGE = @"Charm Installation Manager

Usage:
  cim check (prep | prereq | all | realtime ) [ --test --debug ]
  cim scheck <number>  [ --debug ]
  cim apikey [--set VALUE]
  cim installtype [--set VALUE] 
  cim secret [--set VALUE]
  cim charmsetting <key> [--set VALUE]
  cim dbi list 
  cim dbi install <dbname>
  cim dbi install from <dbpath>
  cim backup init  [ --debug ]
  cim backup run  [ --debug ]
  cim backup check  [ --debug ]
  cim backup prune  [ --debug ]
  cim backup restore <rev>  [ --debug ]
  cim backup list  [ --debug ]
  cim info server     [ --debug ]
  cim current  [ --debug ]
  cim upgrade  [ --debug ]
  cim selfupdate [<channel>]
  cim cloud register   [ --debug ]
  cim cloud checkreg  [ --debug ]
  cim cloud changesecret  [ --debug ]
  cim cloud unregister [--force]  [ --debug ]
  cim download 
  cim dotnet
  cim install salt
  cim --help

Options:
  --test        Only test, no changes.
  --debug       Show debug and trace log.

 ";

        readonly IDictionary<string, ValueObject> _args;

        /// <summary>
        /// Parsing happens in the constructor, so an instance exists only after argv matched one of
        /// the usage lines; the remaining parameters go straight to Docopt's Apply.
        /// </summary>
        public MainArgs(ICollection<string> argv, bool help = true, object version = null, bool optionsFirst = false,
            bool exit = false)
        {
            _args = new Docopt().Apply(USAGE, argv, help, version, optionsFirst, exit);
        }

        public IDictionary<string, ValueObject> Args => _args;

        /// <summary>
        /// Words such as check, list and install appear on several usage lines, so one Cmd property
        /// alone does not identify a command; callers combine them, as CmdBackup with CmdCheck for
        /// backup check.
        /// </summary>
        public bool CmdPrep => _args["prep"].IsTrue;
        public bool CmdPrereq => _args["prereq"].IsTrue;
        public bool CmdSCheck => _args["scheck"].IsTrue;
        public bool CmdPrune => _args["prune"].IsTrue;
        public bool CmdRestore => _args["restore"].IsTrue;
        public bool CmdAll => _args["all"].IsTrue;
        public bool CmdBackup => _args["backup"].IsTrue;
        public bool CmdInit => _args["init"].IsTrue;
        public bool CmdRun => _args["run"].IsTrue;
        public bool CmdSelfUpdate => _args["selfupdate"].IsTrue;
        public bool CmdRegister => _args["register"].IsTrue;
        public bool CmdCheckReg => _args["checkreg"].IsTrue;
        public bool CmdUnregister => _args["unregister"].IsTrue;
        public bool CmdChangeSecret => _args["changesecret"].IsTrue;
        public bool CmdRealtime => _args["realtime"].IsTrue;
        public bool CmdCloud => _args["cloud"].IsTrue;
        public bool CmdDotNet => _args["dotnet"].IsTrue;
        public bool CmdCheck => _args["check"].IsTrue;
        public bool CmdServer => _args["server"].IsTrue;
        public bool CmdInstallType => _args["installtype"].IsTrue;
        public bool CmdApiKey => _args["apikey"].IsTrue;
        public bool CmdSecret => _args["secret"].IsTrue;
        public bool CmdInfo => _args["info"].IsTrue;
        public bool CmdCharmSetting => _args["charmsetting"].IsTrue;
        public bool CmdDbInstall => _args["dbi"].IsTrue;
        public bool CmdInstall => _args["install"].IsTrue;
        public bool CmdSalt => _args["salt"].IsTrue;
        public bool CmdList => _args["list"].IsTrue;
        public bool CmdCurrent => _args["current"].IsTrue;
        public bool CmdUpgrade => _args["upgrade"].IsTrue;
        public bool CmdDownload => _args["download"].IsTrue;
        public bool CmdClient => _args["client"].IsTrue;


        /// <summary>
        /// The null test guards an option entry that holds nothing, so an absent flag reads as
        /// false instead of failing on IsTrue.
        /// </summary>
        public bool OptTest => _args["--test"] != null && Args["--test"].IsTrue;
        public bool OptDebug => _args["--debug"] != null && Args["--debug"].IsTrue;
        public bool OptSet => _args["--set"] != null && Args["--set"].IsTrue;
        public bool OptForce => _args["--force"] != null && Args["--force"].IsTrue;

        /// <summary>
        /// Callers treat a null result as an argument that was not given, as when the selfupdate
        /// channel falls back to release.
        /// </summary>
        public string ValValue => _args["VALUE"]?.ToString();
        public string ValKey => _args["<key>"]?.ToString();
        public string ValDbName => _args["<dbname>"]?.ToString();
        public string ValDbPath => _args["<dbpath>"]?.ToString();
        public string ValChannel => _args["<channel>"]?.ToString();
        public string ValRev => _args["<rev>"]?.ToString();
        public string ValApikey => _args["<apikey>"]?.ToString();
        public string ValType => _args["<type>"]?.ToString();
        public string ValName => _args["<name>"]?.ToString();
        public string ValNumber => _args["<number>"]?.ToString();
    }
}

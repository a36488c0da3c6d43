/*
 * Parses the command line into an image folder, numbered pairs of regular-expression input and
 * output patterns, and flags, then does one of two jobs. It either registers itself as a
 * right-click command for folders in Windows Explorer, or renames the files in a folder. main
 * parses first into local variables that the later stages read, and -e takes precedence over the
 * rename path. Each file name is tried against the pattern pairs in index order, and the first
 * pair that changes the name decides the new name. createRegKey writes one registry key with a
 * default value and returns it, so calls can be nested to build a key path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace rendavel.RegExpFileRename
{
    internal class Module1
    {
        /// <summary>
        /// The exit code comes from main: -1 when Directory\shell cannot be opened for writing,
        /// otherwise 0.
        /// </summary>
        private static int Main(string[] args)
        {
            return main(args);
        }

        /// <summary>
        /// Only prints. It is called for -h or -? and for each input pattern that has no output
        /// pattern, and in neither case does it stop the run.
        /// </summary>
        internal static void outputHelp()
        {
            Console.WriteLine("Command line program with options to rename files using");
            Console.WriteLine("regular expressions.");
            Console.WriteLine();
            Console.WriteLine("Example use: Renaming files from digital camera by prefixing");
            Console.WriteLine("number and move the sequence letter for panorama photos to the end.");
            Console.WriteLine("     From IMG_####.JPG to 2####.jpg");
            Console.WriteLine("          ST@_####.JPG to 2####@.jpg");
            Console.WriteLine();
            Console.WriteLine("  Usage: " + " -i\"<image folder>\" -p[prefix]");
            Console.WriteLine();
            Console.WriteLine("  Parameters:");
            Console.WriteLine("     -i\"<image folder>\"");
            Console.WriteLine("          Image folder to use as input folder.");
            Console.WriteLine("     -s   Processes directories and subdirectories.");
            Console.WriteLine("     -o   Output matches only, don't rename.");
            Console.WriteLine("     -r#i<regular expression>");
            Console.WriteLine("          Regular Expression with # sequence number Input pattern.");
            Console.WriteLine("     -r#o<regular expression>");
            Console.WriteLine("          Regular Expression with # sequence number Output pattern.");
            Console.WriteLine("          Note that .NET regular epxressions use $number style substitutions.");
            Console.WriteLine("");
            Console.WriteLine("     -s   Processes directories and subdirectories.");
            Console.WriteLine("     -e\"<name>\"");
            Console.WriteLine("          Create right-click folder entry for Windows Explorer.");
            Console.WriteLine("          This will ignore the -i option.");
            Console.WriteLine("     -p\t Do not pause for key press when finished.");
            Console.WriteLine("");
            Console.WriteLine("  With the -h or -? options, you can get this help.");
            Console.WriteLine();
            Console.WriteLine("  For more information visit www.filerename.example");
            Console.WriteLine("  (c) 2008 Pat Sample. All Rights Reserved");
        }

        /// <summary>
        /// Creates or opens the subkey name under rk and sets its default (unnamed) value. It
        /// echoes the key in .reg-file style and returns the key, or null when creation fails.
        /// </summary>
        internal static RegistryKey createRegKey(RegistryKey rk, string name, string value)
        {
            RegistryKey key = rk.CreateSubKey(name);
            if (key == null)
            {
                Console.WriteLine("Failed to create '" + rk.Name + "\\" + name + "'");
            }
            else
            {
                Console.WriteLine("[" + key.Name + "]");
                Console.WriteLine("@=" + value);
                Console.WriteLine("");
                try
                {
                    key.SetValue("", value);
                }
                catch (Exception)
                {
                    Console.WriteLine("Failed to set value:");
                    Console.WriteLine(value);
                    Console.WriteLine("in registry:");
                    Console.WriteLine(key.Name);
                }
            }
            return key;
        }

        internal static int main(string[] cmdArgs)
        {
            // Both arrays start with one empty slot at index 0. With both slot-0 patterns left
            // empty, Replace returns the name unchanged, so that pair renames nothing.
            string[] inputPatterns = new string[] { "" };
            string[] outputPatterns = new string[] { "" };
            string imageFolder = "";
            string menuName = "";
            bool createEntry = false;
            bool outputOnly = false;
            bool waitForKey = true;
            SearchOption searchOption = SearchOption.TopDirectoryOnly;

            Console.WriteLine("Regular Expression File Rename v1.5 (c) Pat Sample / www.filerename.example");

            // The leading space gives the first option a " -" prefix too, so splitting on " -"
            // strips the dash from every option. For example, -iC:\x -r0iA -r0oB splits into
            // "iC:\x", "r0iA" and "r0oB".
            string arguments = " " + string.Join(" ", cmdArgs);
            string[] options = arguments.Split(new string[] { " -" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < options.Length; i++)
            {
                // Removes quote characters only at the two ends of the option text.
                options[i] = options[i].Trim('"');
                // The lowercased first letter picks the option. Letters with no case are ignored.
                switch (options[i].ToLower()[0])
                {
                    case '?':
                    case 'h':
                        outputHelp();
                        break;
                    case 'e':
                        createEntry = true;
                        // Everything after the option letter is the value, so -eRename yields the
                        // menu name "Rename".
                        menuName = options[i].Remove(0, 1);
                        break;
                    case 'i':
                        imageFolder = options[i].Remove(0, 1);
                        break;
                    case 'o':
                        outputOnly = true;
                        Console.WriteLine("Output only");
                        break;
                    case 'p':
                        waitForKey = false;
                        Console.WriteLine("Not waiting for keypress when done");
                        break;
                    case 'r':
                        {
                            // Splits "r0iIMG_(\d+)" into the index "0", the kind "i" and the
                            // pattern "IMG_(\d+)". IgnoreCase also accepts "R" and "I" or "O".
                            Match match = new Regex("r([0-9]+)([io])(.*)", RegexOptions.IgnoreCase).Match(options[i]);
                            if (match.Success && match.Groups.Count >= 3)
                            {
                                int index = Convert.ToInt16(match.Groups[1].ToString());
                                string pattern = match.Groups[3].ToString();
                                char kind = match.Groups[2].ToString().ToLower()[0];
                                if (kind == 'i')
                                {
                                    if (index + 1 > inputPatterns.Length)
                                    {
                                        // Growing the array leaves any skipped indexes null. For
                                        // example, -r2i... on a one-slot array leaves index 1
                                        // null, and the rename loop skips null slots.
                                        Array.Resize(ref inputPatterns, index + 1);
                                    }
                                    inputPatterns[index] = pattern;
                                }
                                else if (kind == 'o')
                                {
                                    if (index + 1 > outputPatterns.Length)
                                    {
                                        Array.Resize(ref outputPatterns, index + 1);
                                    }
                                    outputPatterns[index] = pattern;
                                }
                            }
                            break;
                        }
                    case 's':
                        searchOption = SearchOption.AllDirectories;
                        Console.WriteLine("Processing sub directories");
                        break;
                }
            }

            // Echoes each input pattern with its output pattern. An input that has no output
            // prints the help text in place of an output.
            for (int i = 0; i < inputPatterns.Length; i++)
            {
                Console.Write("RegEx " + (i + 1) + ": " + inputPatterns[i] + " => ");
                if (outputPatterns.Length >= i + 1 && outputPatterns[i] != null)
                {
                    Console.WriteLine(outputPatterns[i]);
                }
                else
                {
                    outputHelp();
                }
            }

            if (createEntry)
            {
                ConsoleKeyInfo keyInfo;
                // Names of zero or one character are rejected and nothing is written.
                if (menuName.Length <= 1)
                {
                    Console.WriteLine("Please supply menu entry name: -e<Name>");
                }
                else
                {
                    // Repeats the prompt until Y, N or Escape is pressed. Only Y goes on to write
                    // the registry.
                    do
                    {
                        Console.WriteLine("Create registry entry: '" + menuName + "'?");
                        Console.WriteLine("[Y]es / [N]o");
                        keyInfo = Console.ReadKey();
                    }
                    while (keyInfo.Key != ConsoleKey.Y && keyInfo.Key != ConsoleKey.N && keyInfo.Key != ConsoleKey.Escape);

                    if (keyInfo.Key == ConsoleKey.Y)
                    {
                        Console.WriteLine("Creating key");
                        Module module = Assembly.GetExecutingAssembly().GetModules()[0];
                        // Rewrites the arguments for the stored command. Arguments beginning with
                        // -i are blanked, and an -e<name> argument becomes -i"%1", so Explorer
                        // passes the clicked folder as the image folder. All other options,
                        // patterns included, are stored as given.
                        for (int i = 0; i < cmdArgs.Length; i++)
                        {
                            if (cmdArgs[i][0] == '-')
                            {
                                if (cmdArgs[i][1] == 'i')
                                {
                                    cmdArgs[i] = "";
                                }
                                if (cmdArgs[i].Length > 2 && cmdArgs[i][1] == 'e')
                                {
                                    cmdArgs[i] = "-i\"%1\"";
                                }
                            }
                        }
                        arguments = string.Join(" ", cmdArgs);
                        // Opened writable, because createRegKey adds subkeys under it.
                        RegistryKey shellKey = Registry.ClassesRoot.OpenSubKey("Directory\\shell", true);
                        if (shellKey == null)
                        {
                            Console.WriteLine("Failed to open ClassesRoot\\Directory\\shell");
                            return -1;
                        }
                        // Builds Directory\shell\<menuName>, with the menu name as its default
                        // value, and a command subkey under it. The command's default value is the
                        // executable's path followed by the rewritten arguments.
                        createRegKey(createRegKey(shellKey, menuName, menuName), "command", module.FullyQualifiedName + " " + arguments);
                    }
                }
            }
            else if (imageFolder.Length > 0 && Directory.Exists(imageFolder))
            {
                Console.WriteLine("Progressing " + imageFolder);
                // The file list is taken once, before any rename, so a renamed file is not visited
                // again in this run.
                FileInfo[] files = new DirectoryInfo(imageFolder).GetFiles("*.*", searchOption);
                for (int f = 0; f < files.Length; f++)
                {
                    for (int r = 0; r < inputPatterns.Length; r++)
                    {
                        // Skips pairs that have no output slot or a null input or output pattern.
                        if (r >= outputPatterns.Length || inputPatterns[r] == null || outputPatterns[r] == null)
                        {
                            continue;
                        }
                        // Replace acts on every match in the name, ignoring case. For example,
                        // input "IMG_(\d+)\.JPG" with output "2$1.jpg" turns IMG_1234.JPG into
                        // 21234.jpg.
                        string newName = new Regex(inputPatterns[r], RegexOptions.IgnoreCase).Replace(files[f].Name, outputPatterns[r]);
                        if (newName != files[f].Name)
                        {
                            Console.WriteLine(files[f].FullName + " > RegEx " + (r + 1) + " > " + newName);
                            // An existing file at the new name leaves this file unchanged. The
                            // same check runs in output-only mode, where nothing is moved.
                            if (File.Exists(Path.Combine(files[f].DirectoryName, newName)))
                            {
                                Console.WriteLine("Skipped file: target already exists");
                            }
                            else if (!outputOnly)
                            {
                                File.Move(files[f].FullName, Path.Combine(files[f].DirectoryName, newName));
                            }
                            // Ends the pattern loop for this file after the first pair that
                            // changes the name. This happens even when that file was skipped or -o
                            // was given, so later pairs are never tried on it.
                            r = inputPatterns.Length;
                        }
                    }
                }
            }

            // -p turns this final pause off.
            if (waitForKey)
            {
                Console.WriteLine("Press Any Key To Continue");
                Console.ReadKey();
            }
            return 0;
        }
    }
}

/*
 * Copies chosen sections of one game character settings .ini file into another. GetBasePath finds
 * or creates the settings folder, and OpenFolder lets the user pick an .ini file there. Copy
 * parses both source and target with ParseINI, overwrites or adds the selected sections in the
 * target, and writes the whole target back. The two static section lists decide which sections
 * each Copy flag brings over.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace ValleRex
{
    /// <summary>
    /// CHARACTER SETTINGS
    /// \AppData\Roaming\Electronic Arts\Dark Age of Camelot\drasario
    /// </summary>
    class CharacterSettings
    {
        /// <summary>
        /// Section headers, brackets included, that are copied when copy_panels is set. They must
        /// match header lines exactly as ParseINI stores them after trimming.
        /// </summary>
        private static readonly List<string> CopyCharacterPanels = new List<string>() { "[Panels]", "[Chat]", "[Camera]", "[ToolTips]", "[HouseHelp]", "[NameOptions]" };
        /// <summary>
        /// Headers copied when copy_quickbars is set. A header missing from the source leaves that
        /// target section as it was.
        /// </summary>
        private static readonly List<string> CopyCharacterQuickbars = new List<string>() { "[Quickbar]", "[Quickbar2]", "[Quickbar3]", "[Macros]", "[QuickBinds]" };

        /// <summary>
        /// Returns the drasario folder under roaming application data, creating it if missing. Any
        /// failure is logged and yields null.
        /// </summary>
        public static string GetBasePath()
        {
            try
            {
                // Builds ApplicationData\Electronic Arts\Dark Age of Camelot\drasario.
                // CreateDirectory also creates any missing parent folders.
                var pathDacDocuments = new DirectoryInfo(Path.Combine(new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Electronic Arts", "Dark Age of Camelot")).FullName, "drasario"));
                if (!pathDacDocuments.Exists)
                    Directory.CreateDirectory(pathDacDocuments.FullName);
                // Exists is cached from its first read, so it is read afresh after the creation.
                pathDacDocuments.Refresh();
                if (pathDacDocuments.Exists)
                    return pathDacDocuments.FullName;
            }
            catch (Exception ex)
            {
                Logger.Error($"Character Settings Get Base Path Error{ex}");
            }
            return default;
        }

        /// <summary>
        /// Shows the WPF open-file dialog from Microsoft.Win32 in the settings folder, filtered to
        /// .ini files, and returns the chosen full path. It returns null when the folder cannot be
        /// found, when the user cancels, when the file no longer exists, or when an exception is
        /// logged.
        /// </summary>
        public static string OpenFolder()
        {
            try
            {
                var basePath = GetBasePath();
                if (!string.IsNullOrEmpty(basePath))
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.DefaultExt = ".ini";
                    dlg.Filter = "Character Settings|*.ini";
                    dlg.InitialDirectory = basePath;

                    // Display OpenFileDialog by calling ShowDialog method 
                    var result = dlg.ShowDialog();

                    // Return the selected file name
                    if (result == true && File.Exists(dlg.FileName))
                    {
                        // Reached only when ShowDialog returned true and the file exists.
                        // ShowDialog returns bool?, so both false and null count as cancel.
                        return dlg.FileName;
                    }
                }
            }
            catch (Exception ex) { Logger.Error("Character Settings Open Folder Error", ex); }
            return default;
        }


        /// <summary>
        /// Copies the selected sections from source_file into target_file and rewrites target_file,
        /// returning true only after the write succeeds. It does nothing and returns false when
        /// either path is empty, when both strings are equal, when either file is missing, or when
        /// an exception is thrown and logged.
        /// </summary>
        public static bool Copy(string source_file, string target_file, bool copy_panels, bool copy_quickbars)
        {
            try
            {
                if (!string.IsNullOrEmpty(source_file) && !string.IsNullOrEmpty(target_file) && source_file != target_file && File.Exists(source_file) && File.Exists(target_file))
                {
                    // Both files are read and parsed in full before anything is written, so a read
                    // error leaves the target untouched.
                    var source = ParseINI(File.ReadAllText(source_file));
                    var target = ParseINI(File.ReadAllText(target_file));
                    if (copy_panels)
                    {
                        foreach (var key in CopyCharacterPanels)
                            if (source.ContainsKey(key))
                            {
                                // A section found in the source replaces the target's whole
                                // section body, or is added if the target lacks it. For example, a
                                // source [Macros] with 3 lines replaces a target [Macros] with 7.
                                if (!target.ContainsKey(key)) target.Add(key, source[key]);
                                else target[key] = source[key];
                            }
                    }
                    if (copy_quickbars)
                    {
                        foreach (var key in CopyCharacterQuickbars)
                            if (source.ContainsKey(key))
                            {
                                if (!target.ContainsKey(key)) target.Add(key, source[key]);
                                else target[key] = source[key];
                            }
                    }
                    // Writes every target section as its header followed by its lines, each ending
                    // in CRLF. ParseINI dropped blank lines and trimmed every line, so the
                    // rewritten file has neither the blank lines nor the surrounding whitespace.
                    var data = "";
                    foreach (var kvp in target)
                    {
                        data += kvp.Key + "\r\n";
                        foreach (var s in kvp.Value)
                            data += s + "\r\n";
                    }
                    // Sections that are not in the copy lists are written back exactly as they
                    // were parsed.
                    File.WriteAllText(target_file, data);
                    return true;
                }
            }
            catch (Exception ex) { Logger.Error("Character Settings Copy Error", ex); }
            return false;
        }

        /// <summary>
        /// Parses INI text into a map from each header line (brackets kept) to the trimmed,
        /// non-blank lines that follow it. Splitting on \n and trimming handles both CRLF and LF.
        /// Example: "[Chat]\r\nA=1\r\n\r\n[Camera]\r\nB=2" yields "[Chat]"→["A=1"] and
        /// "[Camera]"→["B=2"].
        /// </summary>
        public static Dictionary<string, List<string>> ParseINI(string data)
        {
            Dictionary<string, List<string>> iniData = new Dictionary<string, List<string>>();
            string[] lines = data.Split('\n');
            string currentSection = "";
            List<string> currentSectionData = new List<string>();
            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine))
                    continue;
                if (trimmedLine.StartsWith("["))
                {
                    // A new header closes the section before it. If that header was already
                    // stored, the earlier body is kept and the repeated section's lines are
                    // discarded.
                    if (!string.IsNullOrEmpty(currentSection))
                    {
                        if (!iniData.ContainsKey(currentSection))
                            iniData.Add(currentSection, new List<string>(currentSectionData));
                        currentSectionData.Clear();
                    }
                    currentSection = trimmedLine;
                }
                else
                {
                    currentSectionData.Add(trimmedLine);
                }
            }
            // The last section has no following header to close it, so it is stored here.
            if (!string.IsNullOrEmpty(currentSection) && !iniData.ContainsKey(currentSection))
                iniData.Add(currentSection, new List<string>(currentSectionData));
            //Return Dictionary
            return iniData;
        }
    }
}

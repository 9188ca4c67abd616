using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;

// simple localization class
// usage1:
// your message is "The process you modelled is a black gold!"
// next prepare a text file containing
// -------
// [DEFAULT]	# language name. DEFAULT for default
// MESSAGE1 = "The process you modelled is a black gold!"
// MESSAGE2 = "You modelled..."
// [ENU]
// MESSAGE1 = "The process you modeled is a precious black gold!"
// MESSAGE2 = "You modeled..."
// [JPN]
// MESSAGE1 = "あなたの作ったプロセスは宝の山だ!"
// MESSAGE2 = "あなたは作ったぜ・・"
// -------
// load this file by L10N.Load(filename, "ENU"):

public class L10N {
    /// <summary>
    /// Keys are stored upper-case, so Get and Set ignore case.
    /// </summary>
    static private Dictionary<string, string> dict = new Dictionary<string, string>();
    
    public static string  Get(string name)
    {
        try {
            // A missing key or a null name yields an empty string instead of an exception.
            return dict[name.ToUpper()];
        } catch (Exception) {
            return "";
        }
    }
    
    public static string  Set(string name, string value)
    {
        try {
            dict[name.ToUpper()] = value;
            return value;
        } catch (Exception) {
            return "";
        }
    }
    
    public static Dictionary<string, string> Dict { 
        get { return dict; }
    }
    
    public static bool Load(string filename)
    {
        return Load(filename, null);
    }
    
    public static bool Load(string filename, string lang)
    {
        // With no language given, the current UI culture's three-letter Windows name, such as ENU,
        // picks the block.
        if (lang == null || lang == "")
            lang = CultureInfo.CurrentUICulture.ThreeLetterWindowsLanguageName;
        lang = lang.ToUpper();

        try {
            StreamReader r = new StreamReader(filename);
            Regex regex_blockname = new Regex(@"^\[([^\]]*)\]\s*$");
            Regex regex_entry     = new Regex(@"^\s*([^=]+)\s*=\s*(.*)\s*$");
            string  line;
            // Lines before the first block header are ignored because this starts false.
            bool    blockname_match = false;
            
            // Entries merge into the existing table, which is never cleared. Later lines overwrite
            // earlier ones, so a language block placed after DEFAULT overrides it.
            while ((line=r.ReadLine()) != null) {
                // remove comments
                line = Regex.Replace(line, @"#.*$", "");
                
                // remove trailing spaces
                line = Regex.Replace(line, @"\s*$", "");
                
                // read blockname
                Match blockname_segs = regex_blockname.Match(line);
                if (blockname_segs.Success) {
                    string blockname = blockname_segs.Groups[1].Value.ToUpper();

                    // check this block is of our interes
                    blockname_match = (blockname == "DEFAULT" || blockname == lang);
                }
                
                // catch "name = value" pair
                Match entry_segs = regex_entry.Match(line);
                if (!entry_segs.Success)
                    continue;
                    
                string name  = Regex.Replace(entry_segs.Groups[1].Value, @"\s*$", "").ToUpper();
                // The value keeps everything after '=', including quotes. A '#' inside it has
                // already cut the line.
                string value = entry_segs.Groups[2].Value;
                
                // update entries only when language block name matches
                if (blockname_match) {
                    // replace \n with real new-line
                    value = Regex.Replace(value, @"\\n", "\r\n");
                    
                    // update entry
                    Dict[name] = value;
                }
            }
            r.Close();
            
        } catch (Exception ex) {
            Console.Error.WriteLine(ex);
            // Entries read before the failure remain in the table.
            return false;
        }
        
        return true;
    }
}

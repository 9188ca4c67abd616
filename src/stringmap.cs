/*
 * A string-to-string dictionary whose KeysWithPrefix collects keys starting with a prefix, such as
 * every "thumbnail:" key.
 */
using System;
using System.Collections.Generic;

public class StringMap : Dictionary<string, string>
{
    public List<string> KeysWithPrefix(string prefix)
    {
        List<string> list = new List<string>();

        foreach (string key in Keys) {
            if (String.Compare(key, 0, prefix, 0, prefix.Length) == 0)
                list.Add(key);
        }
        
        return list;
    }
}

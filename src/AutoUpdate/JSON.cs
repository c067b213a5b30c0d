/*
 * Reads JSON text into a tree of JSON nodes by recursive descent. Parse creates the root and calls
 * ParseJSON, which picks a reader from the first character. Each reader fills the current node and
 * returns the text it did not consume, so callers chain by reassigning their string. Objects and
 * arrays get one child node per element in Children, with arrays keyed "0", "1" and so on.
 * Strings, numbers and true/false are kept as text in Value, and null sets Value to null.
 */
using System;
using System.Collections.Generic;

namespace LaunchPortal.AutoUpdate
{
    public class JSON
    {
        public string Value { get; set; }

        public Dictionary<string, JSON> Children { get; set; }

        private void SetValue(string v)
        {
            Value = v;
        }

        public static JSON Parse(string s)
        {
            JSON j = new JSON();
            j.ParseJSON(s);
            return j;
        }

        /// <summary>
        /// Returns the input after the first complete value; an empty string comes back unchanged
        /// and leaves Value and Children unset.
        /// </summary>
        private string  ParseJSON(string s)
        {
            if (s.Length <= 0)
                return s;
            s = s.Trim();

            char c = s[0];

            switch (c)
            {
                case'{'://objects
                    return ParseObjectContent(s.Substring(1));
                case'['://array
                    return ParseArrayContent(s.Substring(1));
                case '"'://string
                    return ParseValueContent(s.Substring(1), true);
                default://values
                    // Literals are matched by prefix only, so for "true]" Value becomes "true" and
                    // "]" is handed back to the enclosing array reader.
                    if (s.StartsWith("true"))
                    {
                        SetValue("true");
                        return s.Substring("true".Length);
                    }
                    if (s.StartsWith("false"))
                    {
                        SetValue("false");
                        return s.Substring("false".Length);
                    }
                    if (s.StartsWith("null"))
                    {
                        SetValue(null);
                        return s.Substring("null".Length);
                    }

                    // Numbers are not converted: Value keeps the raw text, so "-1.5e3, 2" stores
                    // "-1.5e3" and returns ", 2".
                    if (char.IsNumber(s[0]) || s[0] == '-')
                    {
                        return ParseValueContent(s, false);
                    }

                    else 
                    {
                        throw new Exception("Unable to identify content here => " + s);
                    }
            }
        }

        private string ParseArrayContent(string s)
        {
            s = s.Trim();
            Children = new Dictionary<string, JSON>();

            int index = 0;

            // Each element is read by a new child node; the loop ends at ']' or as soon as no
            // comma follows an element, e.g. "1, 2]" gives children "0"="1" and "1"="2" and
            // returns the text after ']'.
            while (s.Length > 0 && s[0] != ']')
            {
                JSON j = new JSON();
                s = j.ParseJSON(s);
                Children.Add(index+"", j);
                s = s.Trim();
                index++;

                if (s[0] != ',')
                {
                    break;
                }
                else
                {
                    s = s.Substring(1).Trim();
                }
            }
            return s.Substring(1);
        }

        private string ParseObjectContent(string s)
        {
            s = s.Trim();
            Children = new Dictionary<string, JSON>();

            while (s.Length > 0 && s[0] != '}')
            {
                JSON key = new JSON();
                s = key.ParseJSON(s).Trim();
                if (s[0] != ':')
                {
                    throw new Exception("Expecting a ':' here => " + s);
                }
                s = s.Substring(1).Trim();

                JSON value = new JSON();
                s = value.ParseJSON(s).Trim();

                // Dictionary.Add throws ArgumentException on a repeated key, so duplicate object
                // keys make the whole parse fail.
                Children.Add(key.Value, value);

                if (s[0] != ',')
                {
                    break;
                }
                else
                {
                    s = s.Substring(1).Trim();
                }
            }
            return s.Substring(1);
        }

        //Matching end 
        private string ParseValueContent(string s, bool insideString = false)
        {
            // Outside a string the scan stops before the first '}', ']', ',' or ':'; consumed
            // counts only the characters taken, so that delimiter is returned to the caller.
            string temp = "";

            // After the closing quote insideString turns false but quote stays true, so whitespace
            // before the delimiter is skipped rather than appended.
            bool quote = insideString;
            bool escape = false;
            string hex = null;
            int consumed = 0;

            foreach (var c in s)
            {
                if (insideString && c == '"' && !escape)
                {
                    insideString = false;
                }
                if (!insideString && (c == '}' || c == ']' || c == ',' || c == ':'))
                {
                    break;
                }
                else if (insideString)
                {
                    if (hex != null)
                    {
                        // the four hex digits of a \u escape
                        hex += c;
                        // Once four hex digits are collected, Convert.ToInt32 with base 16 gives
                        // one UTF-16 code unit.
                        if (hex.Length == 4)
                        {
                            temp += (char)Convert.ToInt32(hex, 16);
                            hex = null;
                        }
                    }
                    else if (escape)
                    {
                        // \n \r \t and \uXXXX are decoded; any other escaped character (\" \\ \/) stands for itself
                        switch (c)
                        {
                            case 'n':
                                temp += "\n";
                                break;
                            case 'r':
                                temp += "\r";
                                break;
                            case 't':
                                temp += "\t";
                                break;
                            case 'u':
                                hex = "";
                                break;
                            default:
                                temp += c;
                                break;
                        }
                        escape = false;
                    }
                    else if (c == '\\')
                    {
                        escape = true;
                    }
                    else
                    {
                        temp += c;
                    }
                }
                else
                {
                    if (!quote)
                    {
                        temp += c;
                    }
                }
                consumed++;
            }

            // Only unquoted values are trimmed, so spaces inside a string survive while "12 "
            // becomes "12".
            if (!quote)
            {
                temp = temp.Trim();
            }

            SetValue(temp);

            return s.Substring(consumed);
        }
    }
}

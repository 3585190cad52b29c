/*
 * Wraps a string-to-string dictionary exposed as Items, which stays null until a caller assigns
 * one.
 */
using System.Collections.Generic;

namespace Wellato.PromptLib
{
    public class Reason
    {
        Dictionary<string, string> _items;

        public Dictionary<string, string> Items
        {
            get { return _items; }
            set { _items = value; }
        }
    }
}

/*
 * Holds a named count entry: a count query and a conditional count query with its label, plus stay
 * status, icon, tooltip and author text.
 */
namespace Wellato.ProfileLib
{
    public class HomeConfig
    {
        public int PK_Home { get; set; }

        public string CountQuery { get; set; }
        public string ConditionalCountQuery { get; set; }
        public string StayStatus { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public string ConditionalLabel { get; set; }
        public string ToolTip { get; set; }
        public string Author { get; set; }
    }
}

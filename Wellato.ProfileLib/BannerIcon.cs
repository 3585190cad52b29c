namespace Wellato.ProfileLib
{
    /// <summary>
    /// One banner shown for a guest: a configured banner with the amount its query found.
    /// </summary>
    public class BannerIcon
    {
        public string Html { get; set; }

        public string Icon { get; set; }

        public string Label { get; set; }

        public string Amount { get; set; }

        public string Color { get; set; }

        public string ToolTip { get; set; }

        public int Priority { get; set; }
    }
}

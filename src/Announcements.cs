using System;
using System.Collections.Generic;

namespace IxdeVio
{
    /// <summary>History entry of an announcement.</summary>
    public sealed class AnnouncementEntry
    {
        public string Date = "";
        public string Title = "";
        public string Body = "";
        /// <summary>English title (optional).</summary>
        public string TitleEn = "";
        /// <summary>English body (optional).</summary>
        public string BodyEn = "";

        /// <summary>
        /// English text is used only when the English mode is on and the English text is non-empty;
        /// otherwise it falls back to the default title.
        /// </summary>
        public string GetTitle() => L10n.IsEn && !string.IsNullOrEmpty(TitleEn) ? TitleEn : Title;
        /// <summary>
        /// Same fallback rule as GetTitle, applied to the body.
        /// </summary>
        public string GetBody() => L10n.IsEn && !string.IsNullOrEmpty(BodyEn) ? BodyEn : Body;
    }

    /// <summary>Server announcement: title, body and history (changelog).</summary>
    public sealed class Announcement
    {
        public string Id = "";
        public string Version = "";
        public string Title = "";
        public string Body = "";
        /// <summary>English title of the active announcement (optional).</summary>
        public string TitleEn = "";
        /// <summary>English body of the active announcement (optional).</summary>
        public string BodyEn = "";
        public string TsIso = "";
        public List<AnnouncementEntry> History = new List<AnnouncementEntry>();

        /// <summary>
        /// The active announcement uses the same English fallback rule as the history entries.
        /// </summary>
        public string GetTitle() => L10n.IsEn && !string.IsNullOrEmpty(TitleEn) ? TitleEn : Title;
        public string GetBody() => L10n.IsEn && !string.IsNullOrEmpty(BodyEn) ? BodyEn : Body;
    }
}

/*
 * Builds a new list of named domains, each pairing a display name with a URL that ends in a slash.
 * Every call creates new Domain objects, so callers can change the returned list or its entries
 * without affecting later calls. Entries are returned in the order they are written.
 */
namespace DralaRel.Models.Constants
{
    public static class WebDomains
    {
        public static List<Domain> LoadWebDomain()
        {
            // There are ten entries, named "Sky", then "1Sky" through "8Sky", then "10Sky". No
            // entry is named "9Sky", so code that looks up domains by name must not assume the
            // numbering is continuous.
            var webDomains = new List<Domain>
            {
                new Domain
                {
                    Name = "Sky",
                    DomainUrl = "https://www.portal.example/"
                },
                new Domain
                {
                    Name = "1Sky",
                    DomainUrl = "https://www.1portal.example/"
                },
                new Domain
                {
                    Name = "2Sky",
                    DomainUrl = "https://www.2portal.example/"
                },
                new Domain
                {
                    Name = "3Sky",
                    DomainUrl = "https://www.3portal.example/"
                },
                new Domain
                {
                    Name = "4Sky",
                    DomainUrl = "https://www.4portal.example/"
                },
                new Domain
                {
                    Name = "5Sky",
                    DomainUrl = "https://www.5portal.example/"
                },
                new Domain
                {
                    Name = "6Sky",
                    DomainUrl = "https://www.6portal.example/"
                },
                new Domain
                {
                    Name = "7Sky",
                    DomainUrl = "https://www.7portal.example/"
                },
                new Domain
                {
                    Name = "8Sky",
                    DomainUrl = "https://www.8portal.example/"
                },
                new Domain
                {
                    Name = "10Sky",
                    DomainUrl = "https://www.10portal.example/"
                }
            };
            return webDomains;
        }
    }
    /// <summary>
    /// A plain name-and-URL pair with settable properties; both are null until assigned.
    /// </summary>
    public class Domain
    {
        public string Name { get; set; }
        public string DomainUrl { get; set; }
    }
}

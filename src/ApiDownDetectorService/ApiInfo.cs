/*
 * Holds an optional name and URL pair as plain settable strings.
 */
namespace ApiDownDetectorService
{
    public class ApiInfo
    {
        public string? Name { get; set; }
        public string? Url { get; set; }
    }
}

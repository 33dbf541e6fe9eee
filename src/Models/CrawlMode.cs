/*
 * Two crawl modes; Simple is value 0, the enum's default.
 */
namespace renronix.Models;

public enum CrawlMode
{
    Simple,
    Advanced
}

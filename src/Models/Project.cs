/*
 * Records a project's domain, creation time and crawl summary, with versioning.
 */
using System;

namespace renronix.Models;

public sealed record Project(
    int SchemaVersion,
    string Domain,
    DateTimeOffset CreatedAt,
    ProjectSummary Summary)
{
    public const int CurrentVersion = 1;
}

using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;

namespace renronix.ViewModels;

// =========================
// Links output
// =========================
public sealed record LinkItem(string Anchor, string Url, bool Nofollow, string Status);

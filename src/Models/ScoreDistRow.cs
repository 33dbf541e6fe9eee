/*
 * Labeled row holding good, ok and poor counts.
 */
namespace renronix.Models;

public record ScoreDistRow(string Label, int Good, int Ok, int Poor);

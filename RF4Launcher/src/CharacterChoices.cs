/*
 * Maps character ids to list indexes and back; any id or index outside Ids falls back to id 0 or
 * index 0, so callers never get an out-of-range value.
 */
using System;

static class CharacterChoices {
    internal static readonly int[] Ids = new[] { 0, 7 };
    internal static int Normalize(int id) { return Valid(id) ? id : 0; }
    internal static bool Valid(int id) { return Array.IndexOf(Ids, id) >= 0; }
    internal static int Index(int id) { int at = Array.IndexOf(Ids, id); return at < 0 ? 0 : at; }
    internal static int Id(int index) { return index < 0 || index >= Ids.Length ? 0 : Ids[index]; }
}

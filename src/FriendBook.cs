/*
 * Stores the player's own friend code and a list of code and nickname pairs in a text file, and
 * does all reading and writing in Refresh while an exclusive lock file is held. Normalize both
 * checks codes and produces the single dashed form that is stored. Refresh reloads everything, can
 * add or remove one friend, and returns an empty string on success or a message on failure,
 * leaving Mine null and the list empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// A friend code is "RW" followed by 11 random characters and one check character,
// drawn from a 32-character alphabet without easily confused letters and digits.
internal sealed class FriendBook
{
  private const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
  private readonly string file;
  /// <summary>
  /// Null until Refresh succeeds, and reset to null on any failure.
  /// </summary>
  public string Mine { get; private set; }
  public readonly List<KeyValuePair<string, string>> Entries
        = new List<KeyValuePair<string, string>>();

  public FriendBook(string folder)
  {
    file = Path.Combine(folder, "Friends.txt");
  }

  private static char CheckDigit(string raw)
  {
    int sum = 0;
    // Folds the first 11 alphabet positions as a base-31 running sum modulo 32, so the result
    // always indexes the alphabet; eleven 'A's give 0, so the check character is 'A'.
    for (int i = 0; i < 11; i++) sum = (sum * 31 + alphabet.IndexOf(raw[i])) % 32;
    return alphabet[sum];
  }

  private static string Create()
  {
    byte[] raw = new byte[11];
    using (RandomNumberGenerator random = RandomNumberGenerator.Create())
      random.GetBytes(raw);
    string result = "";
    // Masking with 31 keeps five bits, and since 256 is a multiple of 32, each character is
    // equally likely.
    foreach (byte b in raw) result += alphabet[b & 31];
    return Normalize("RW" + result + CheckDigit(result));
  }

  public static string Normalize(string input)
  {
    // Dashes and spaces may appear anywhere, so "rw aaaa-aaaa-aaaa" becomes "RWAAAAAAAAAAAA" and
    // is returned as "RW-AAAA-AAAA-AAAA".
    string raw = input.Replace("-","").Replace(" ","").ToUpperInvariant();
    if (!Regex.IsMatch(raw, "^RW[A-HJ-NP-Z2-9]{12}\\z")) return null;
    raw = raw.Substring(2);
    if (raw[11] != CheckDigit(raw)) return null;
    return "RW-" + raw.Substring(0,4) + "-" + raw.Substring(4,4)
        + "-" + raw.Substring(8,4);
  }

  public static bool ValidName(string text)
  {
    // Unicode letters, including those from Chinese, Japanese, Korean, Arabic
    return Regex.IsMatch(text,
        "^[\\p{L}\\p{N}\\p{M} ._'’-]{0,24}\\z");
  }

  public string Refresh(string id = null, string alias = null)
  {
    Entries.Clear(); Mine = null;
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      // FileShare.None makes a second concurrent Refresh fail with an IOException instead of
      // interleaving reads and writes.
      using (FileStream owner = File.Open(file + ".lock",
          FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
      {
        // Writing to a side file first means a failed write leaves Friends.txt as it was.
        string temporary = file + ".new";
        if (File.Exists(file))
        {
          string[] lines = File.ReadAllLines(file);
          // Comparing with Normalize rejects both invalid codes and codes not in the stored dashed
          // form.
          if (lines.Length == 0 || Normalize(lines[0]) != lines[0])
            throw new InvalidDataException();
          Mine = lines[0];
          HashSet<string> ids = new HashSet<string> { Mine };
          for (int i = 1; i < lines.Length; i++)
          {
            string[] parts = lines[i].Split('\t');
            // A duplicate code, including the player's own, or a blank or invalid nickname, marks
            // the whole file as unreadable.
            if (parts.Length != 2 || Normalize(parts[0]) != parts[0]
                || !ids.Add(parts[0]) || !ValidName(parts[1])
                || parts[1].Trim() == "")
              throw new InvalidDataException();
            Entries.Add(new KeyValuePair<string,string>(parts[0], parts[1]));
          }
        }
        else
        {
          // The new code is saved at once, so an add or remove refused below still keeps it.
          Mine = Create();
          File.WriteAllLines(temporary, new[] { Mine });
          File.Move(temporary, file);
        }

        if (id != null)
        {
          id = Normalize(id);
          if (id == null) return "Check the friend code and try again.";
          if (id == Mine)
            return "That is your own code. Ask your friend for theirs.";
          int index = Entries.FindIndex(p => p.Key == id);
          if (alias == null)
          {
            if (index < 0) return "This friend has already been removed.";
            Entries.RemoveAt(index);
          }
          else
          {
            if (index >= 0) return "This friend is already on your list.";
            if (!ValidName(alias) || alias.Trim() == "")
              return "Choose a nickname first.";
            // New friends go to the front, so the list stays newest first.
            Entries.Insert(0, new KeyValuePair<string,string>(id, alias.Trim()));
          }
        }

        // An unchanged file is not rewritten.
        if (id != null)
        {
          List<string> output = new List<string> { Mine };
          foreach (KeyValuePair<string,string> f in Entries)
            output.Add(f.Key + "\t" + f.Value);
          File.WriteAllLines(temporary, output);
          File.Replace(temporary, file, null);
        }
      }
      return "";
    }
    catch (IOException) { Mine = null; Entries.Clear();
        return "Could not access your friends list. Please try again."; }
    catch (UnauthorizedAccessException) { Mine = null; Entries.Clear();
        return "Could not access your friends list. Please try again."; }
    catch (InvalidDataException) { Mine = null; Entries.Clear();
        return "Friends.txt is unreadable. The original file was kept."; }
  }
}

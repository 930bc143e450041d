// Stand-in for the professions mod (DraravoProfessions), not the mod: ladder cards, each player's level per
// profession (the host sets it), messages to the local player, card buttons and the window that shows them.
using System;
using System.Collections.Generic;
using System.Text;

namespace DraravoProfessions
{
    public static class Api
    {
        public sealed class Perk
        {
            public readonly int Level;
            public readonly string Name, Text;
            public Perk(int level, string name, string text) { Level = level; Name = name; Text = text; }
        }

        internal sealed class Ladder
        {
            public string Title, Description;
            public Perk[] Perks;
        }

        internal static readonly Dictionary<string, Ladder> s_ladders = new Dictionary<string, Ladder>();
        private static readonly Dictionary<Player, Dictionary<string, int>> s_levels = new Dictionary<Player, Dictionary<string, int>>();
        // Every message shown, oldest first.
        public static readonly List<string> s_messages = new List<string>();

        public static void RegisterLadder(string profession, string title, string description, params Perk[] perks)
        {
            s_ladders[profession] = new Ladder { Title = title, Description = description, Perks = perks };
        }

        public static void SetLevel(Player player, string profession, int level)
        {
            if (!s_levels.ContainsKey(player)) s_levels[player] = new Dictionary<string, int>();
            s_levels[player][profession] = level;
        }

        public static int PerkLevelOf(Player player, string profession)
        {
            Dictionary<string, int> levels;
            int level;
            return player != null && s_levels.TryGetValue(player, out levels) && levels.TryGetValue(profession, out level) ? level : 0;
        }

        // For the local player.
        public static bool HasPerk(string profession, int level) { return PerkLevelOf(Player.m_localPlayer, profession) >= level; }

        public static void Message(string text)
        {
            s_messages.Add(text);
            Console.WriteLine("[message] " + text);
        }
    }

    public static class Content
    {
        internal sealed class Button
        {
            public string Profession, Label;
            public int Level;
            public Func<string> Run;
        }

        internal static readonly List<Button> s_buttons = new List<Button>();

        public static void AddAction(string profession, int level, string label, Func<string> action)
        {
            s_buttons.Add(new Button { Profession = profession, Level = level, Label = label, Run = action });
        }
    }

    // The professions window: a profession's card, with the buttons that the local player's level allows.
    public static class Window
    {
        public static string Show(string profession)
        {
            Api.Ladder card = Api.s_ladders[profession];
            StringBuilder sb = new StringBuilder("== " + card.Title + " (" + profession + " " + Api.PerkLevelOf(Player.m_localPlayer, profession) + ") ==\n" + card.Description);
            foreach (Api.Perk perk in card.Perks) sb.Append("\n  ").Append(perk.Level).Append(" ").Append(perk.Name).Append(": ").Append(perk.Text);
            foreach (Content.Button b in Allowed(profession)) sb.Append("\n  [").Append(b.Label).Append("]");
            Console.WriteLine(sb);
            return sb.ToString();
        }

        // Runs the button and shows what it returned; null when the window doesn't offer it.
        public static string Press(string profession, string label)
        {
            foreach (Content.Button b in Allowed(profession))
                if (b.Label == label)
                {
                    string result = b.Run();
                    Api.Message(result);
                    return result;
                }
            return null;
        }

        private static List<Content.Button> Allowed(string profession)
        {
            return Content.s_buttons.FindAll(b => b.Profession == profession && Api.HasPerk(profession, b.Level));
        }
    }
}

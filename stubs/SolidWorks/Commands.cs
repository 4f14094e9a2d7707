// Stand-in for the SolidWorks command manager (SolidWorks.Interop.sldworks): it keeps the command
// groups, items and tabs that an add-in creates, so they can be read back.
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public interface ICommandManager
    {
        bool GetGroupDataFromRegistry(int UserID, out object IdList);
        CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors);
        bool RemoveCommandGroup(int UserID);
        CommandTab GetCommandTab(int DocType, string Name);
        CommandTab AddCommandTab(int DocType, string Name);
        bool RemoveCommandTab(CommandTab Tab);
    }

    public interface ICommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int[] CommandID { get; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool AddSpacer(int Position);
        bool Activate();
    }

    public class CommandManager : ICommandManager
    {
        public Dictionary<int, CommandGroup> Groups { get; } = new Dictionary<int, CommandGroup>();
        public List<CommandTab> Tabs { get; } = new List<CommandTab>();
        /// <summary>The item IDs SolidWorks saved for each group, as it reads them back from its registry.</summary>
        public Dictionary<int, int[]> SavedGroupIds { get; } = new Dictionary<int, int[]>();

        public bool GetGroupDataFromRegistry(int UserID, out object IdList)
        {
            IdList = SavedGroupIds.TryGetValue(UserID, out var ids) ? ids : null;
            return IdList != null;
        }

        /// <summary>
        /// Errors is always set to 0 and a group with the same UserID simply replaces the old one,
        /// with ToolTip, Hint, Position and IgnorePreviousVersion left unused, whereas SolidWorks
        /// reports failures through Errors.
        /// </summary>
        public CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors)
        {
            var group = new CommandGroup { Title = Title };
            Groups[UserID] = group;
            Errors = 0;
            return group;
        }

        public bool RemoveCommandGroup(int UserID) => Groups.Remove(UserID);
        public CommandTab GetCommandTab(int DocType, string Name) => Tabs.FirstOrDefault(t => t.DocType == DocType && t.Name == Name);

        public CommandTab AddCommandTab(int DocType, string Name)
        {
            var tab = new CommandTab { DocType = DocType, Name = Name };
            Tabs.Add(tab);
            return tab;
        }

        public bool RemoveCommandTab(CommandTab Tab) => Tab != null && Tabs.Remove(Tab);
    }

    public class CommandGroup : ICommandGroup
    {
        public string Title { get; set; }
        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }
        public bool Active { get; private set; }
        /// <summary>Each item's callback and enable method names, in the order they were added.</summary>
        public List<string[]> Items { get; } = new List<string[]>();
        public int[] CommandID => Enumerable.Range(0, Items.Count).Select(i => 1000 + i).ToArray();

        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new[] { Name, CallbackFunction, EnableMethod });
            return Items.Count - 1;
        }

        /// <summary>
        /// Adds nothing and always gives true, whereas SolidWorks puts a separator among the
        /// group's items.
        /// </summary>
        public bool AddSpacer(int Position) => true;
        public bool Activate() => Active = true;
    }

    public class CommandTab
    {
        public int DocType { get; set; }
        public string Name { get; set; }
        public List<CommandTabBox> Boxes { get; } = new List<CommandTabBox>();

        public CommandTabBox AddCommandTabBox()
        {
            var box = new CommandTabBox();
            Boxes.Add(box);
            return box;
        }
    }

    public class CommandTabBox
    {
        public List<int> CommandIDs { get; } = new List<int>();

        /// <summary>
        /// TextType is ignored here, while in SolidWorks it sets how each button's text is shown.
        /// </summary>
        public bool AddCommands(object CommandIDs, object TextType)
        {
            this.CommandIDs.AddRange((int[])CommandIDs);
            return true;
        }
    }
}

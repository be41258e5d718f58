// Stand-in for part of Infragistics.Win, a commercial WinForms suite that no package registry serves.
// Only the members the explorer and its controls call, written from those callers.
using System;
using System.Drawing;

namespace Infragistics.Win
{
    public enum DefaultableBoolean { Default, True, False }

    public enum TextTrimming { Default, None, Character, Word, EllipsisCharacter, EllipsisWord, EllipsisPath }

    public enum UIElementBorderStyle { Default, None, Solid, Inset, Raised, Etched, Dotted, Dashed }

    public enum TextPlacement { Default, BelowImage, RightOfImage, LeftOfImage, AboveImage }

    /// <summary>Colours and text alignment shared by a control or a tool.</summary>
    public class Appearance
    {
        private Image image;

        internal event EventHandler Changed;

        public Color BorderColor { get; set; }

        public string TextHAlignAsString { get; set; }

        public string TextVAlignAsString { get; set; }

        public TextTrimming TextTrimming { get; set; }

        public Image Image
        {
            get { return image; }
            set
            {
                image = value;
                if (Changed != null)
                    Changed(this, EventArgs.Empty);
            }
        }
    }

    public static class Office2003Colors
    {
        public static Color MainMenuBarGradientLight
        {
            get { return SystemColors.ControlLight; }
        }
    }

    /// <summary>One entry of a value list: the value kept and the text shown.</summary>
    public class ValueListItem
    {
        public ValueListItem(object dataValue, string displayText)
        {
            DataValue = dataValue;
            DisplayText = displayText;
        }

        public object DataValue { get; set; }

        public string DisplayText { get; set; }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}

using System;
using System.Windows.Forms;

using Infragistics.Win;

namespace Dralaren.GarmeNex.MSControls
{
    /// <summary>
    /// A caption left of a field that fills the rest.
    /// </summary>
    public class PELabeledControl : UserControl
    {
        protected void Arrange(string caption, string key, Control field, int height)
        {
            Label label = new Label();
            Name = key;
            label.Text = caption;
            label.AutoSize = true;
            label.Dock = DockStyle.Left;
            label.Padding = new Padding(0, 4, 0, 0);
            field.Dock = DockStyle.Fill;
            Controls.Add(field);
            Controls.Add(label);
            Height = height;
        }
    }

    /// <summary>
    /// A caption and a text box.
    /// </summary>
    public class PELabeledTextBox : PELabeledControl
    {
        public delegate void EnterPressedDelegate();

        private TextBox textBox = new TextBox();

        /// <summary>
        /// Raised on every change of the text.
        /// </summary>
        public event EventHandler SettingValueChanged;

        public event EnterPressedDelegate EnterPressed;

        public PELabeledTextBox(string caption, string text, string key)
        {
            textBox.Text = text;
            textBox.TextChanged += delegate
            {
                if (SettingValueChanged != null)
                    SettingValueChanged(this, EventArgs.Empty);
            };
            textBox.KeyDown += TextBox_KeyDown;
            Arrange(caption, key, textBox, textBox.PreferredHeight);
        }

        public string TextToDisplay
        {
            get
            {
                return textBox.Text;
            }
            set
            {
                textBox.Text = value;
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                if (EnterPressed != null)
                    EnterPressed();
            }
        }
    }

    /// <summary>
    /// The items of a PELabeledComboBox.
    /// </summary>
    public class PEListItems
    {
        private ComboBox comboBox;

        internal PEListItems(ComboBox comboBox)
        {
            this.comboBox = comboBox;
        }

        public ValueListItem this[int index]
        {
            get
            {
                return (ValueListItem)comboBox.Items[index];
            }
        }

        public void Clear()
        {
            comboBox.Items.Clear();
        }
    }

    /// <summary>
    /// A caption and a drop-down list.
    /// </summary>
    public class PELabeledComboBox : PELabeledControl
    {
        private ComboBox comboBox = new ComboBox();

        private PEListItems listItems;

        public PELabeledComboBox(string caption, string key)
        {
            listItems = new PEListItems(comboBox);
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            Arrange(caption, key, comboBox, comboBox.PreferredHeight);
        }

        public PEListItems ListItems
        {
            get
            {
                return listItems;
            }
        }

        public int SelectedIndex
        {
            get
            {
                return comboBox.SelectedIndex;
            }
            set
            {
                comboBox.SelectedIndex = value;
            }
        }

        public void AddListItem(object dataValue, string displayText)
        {
            comboBox.Items.Add(new ValueListItem(dataValue, displayText));
        }
    }
}

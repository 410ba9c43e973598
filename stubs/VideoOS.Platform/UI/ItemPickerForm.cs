// Stand-in for the host SDK (VideoOS.Platform.UI): the dialog that picks an item of the site.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VideoOS.Platform.UI
{
    /// <summary>
    /// Lists the items of KindFilter; OK (or a double click when AutoAccept) picks one.
    /// </summary>
    public class ItemPickerForm : Form
    {
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill };

        public Guid KindFilter { get; set; }

        public bool AutoAccept { get; set; }

        public Item SelectedItem { get; private set; }

        public void Init()
        {
            Text = "Select item";
            Size = new Size(320, 400);
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(_list);
            Controls.Add(ok);
            AcceptButton = ok;
            foreach (Item folder in Configuration.Instance.GetItemsByKind(KindFilter))
            {
                _list.Items.AddRange(folder.GetChildren().Where(i => i.FQID.Kind == KindFilter).Cast<object>().ToArray());
            }
            _list.SelectedIndexChanged += (s, e) => SelectedItem = _list.SelectedItem as Item;
            _list.DoubleClick += (s, e) =>
            {
                if (AutoAccept && SelectedItem != null)
                {
                    DialogResult = DialogResult.OK;
                }
            };
        }
    }
}

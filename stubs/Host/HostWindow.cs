// Stand-in for the Management Client and Smart Client windows: a tree of what the plug-ins offer in
// this environment, and the selected node's control beside it.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VideoOS.Platform;

namespace Host
{
    /// <summary>
    /// The host window; each node's Tag is a Func&lt;Control&gt; that makes the control it shows.
    /// </summary>
    public partial class HostWindow : Form
    {
        private readonly TreeView _tree = new TreeView { Dock = DockStyle.Left, Width = 260, HideSelection = false };
        private readonly Panel _panel = new Panel { Dock = DockStyle.Fill };
        private Control _shown;

        public HostWindow(HostSession session)
        {
            Session = session;
            Text = "Host - " + session.Environment;
            Width = 1100;
            Height = 700;
            Controls.Add(_panel);
            Controls.Add(_tree);
            _tree.AfterSelect += (s, e) => Show(e.Node);
            foreach (PluginDefinition definition in session.Definitions)
            {
                var node = new TreeNode(definition.Name);
                if (session.Environment == EnvironmentType.Administration)
                {
                    PluginDefinition shownDefinition = definition;
                    node.Tag = (Func<Control>)(() => shownDefinition.GenerateUserControl());
                    AddAdministrationNodes(node, definition);
                }
                _tree.Nodes.Add(node);
            }
            if (session.Environment == EnvironmentType.Administration)
            {
                AddCameraNodes(_tree, session.Definitions);
            }
            else if (session.Environment == EnvironmentType.SmartClient)
            {
                AddSmartClientNodes(_tree, session.Definitions);
            }
            _tree.ExpandAll();
        }

        public HostSession Session { get; }

        public TreeView Tree
        {
            get { return _tree; }
        }

        /// <summary>
        /// Shows the control of a node, releasing the one shown before.
        /// </summary>
        public void Show(TreeNode node)
        {
            if (_shown != null)
            {
                ReleaseShown?.Invoke(_shown);
                ReleaseShown = null;
                _panel.Controls.Remove(_shown);
                _shown.Dispose();
                _shown = null;
            }
            var factory = node?.Tag as Func<Control>;
            Control control = factory?.Invoke();
            if (control != null)
            {
                control.Dock = DockStyle.Fill;
                _panel.Controls.Add(control);
                _shown = control;
            }
        }

        /// <summary>
        /// Set by a node's factory when its control needs the host to release it.
        /// </summary>
        public Action<Control> ReleaseShown { get; set; }

        /// <summary>
        /// Adds a plug-in's item nodes below its node (Management Client).
        /// </summary>
        partial void AddAdministrationNodes(TreeNode pluginNode, PluginDefinition definition);

        /// <summary>
        /// Adds the cameras with the plug-ins' camera tabs (Management Client).
        /// </summary>
        partial void AddCameraNodes(TreeView tree, List<PluginDefinition> definitions);

        /// <summary>
        /// Adds the Smart Client's views of the plug-ins (view items).
        /// </summary>
        partial void AddSmartClientNodes(TreeView tree, List<PluginDefinition> definitions);
    }
}

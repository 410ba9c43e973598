// Stand-in for the Management Client: a plug-in's item nodes, each showing the detail control of
// its ItemManager.
using System;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Admin;

namespace Host
{
    public partial class HostWindow
    {
        /// <summary>
        /// Shows only the manager's CurrentItem, unlike the Management Client, which lists the
        /// node's items below it to choose from.
        /// </summary>
        partial void AddAdministrationNodes(TreeNode pluginNode, PluginDefinition definition)
        {
            if (definition.ItemNodes == null)
            {
                return;
            }
            foreach (ItemNode itemNode in definition.ItemNodes)
            {
                ItemManager manager = itemNode.ItemManager;
                var node = new TreeNode(itemNode.ItemsAllowed == ItemsAllowed.Many ? itemNode.NamePlural : itemNode.Name);
                node.Tag = (Func<Control>)(() =>
                {
                    if (manager == null)
                    {
                        return null;
                    }
                    manager.Init();
                    UserControl control = manager.GenerateDetailUserControl();
                    manager.FillUserControl(manager.CurrentItem);
                    ReleaseShown = shown => manager.ReleaseUserControl();
                    return control;
                });
                pluginNode.Nodes.Add(node);
            }
        }
    }
}

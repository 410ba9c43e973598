/*
 * Searches the site's configuration for camera items whose hardware model contains "MELTALIX". The
 * search starts from the children of each top-level camera item, keeps real cameras and recurses
 * into the group folders below them.
 */
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.ConfigurationItems;

namespace MELTALIX.MIP.Utils.Common
{
    /// <summary>
    /// Look-ups in the site's configuration shared by the MELTALIX plug-ins.
    /// </summary>
    public static class MIPUtils
    {
        /// <summary>
        /// The enabled cameras whose hardware model names MELTALIX, from every camera folder.
        /// </summary>
        public static List<Item> FindMELTALIXCameras()
        {
            var cameras = new List<Item>();
            // If GetItemsByKind returns null, the ?. turns that into an empty result. Top-level
            // items are searched through their children and are never added themselves.
            Configuration.Instance.GetItemsByKind(Kind.Camera)?.ForEach(item => cameras.AddRange(FindMELTALIXCameras(item)));
            return cameras;
        }

        private static List<Item> FindMELTALIXCameras(Item parent)
        {
            var cameras = new List<Item>();
            List<Item> children = parent?.GetChildren();
            if (children == null)
            {
                return cameras;
            }
            foreach (Item child in children)
            {
                // FolderType.No picks out real cameras; camera group folders fall through to the
                // recursion below.
                if (child.FQID.Kind == Kind.Camera && child.FQID.FolderType == FolderType.No)
                {
                    // If reading a camera's configuration throws MIPException, that camera is
                    // skipped and the search goes on with its siblings.
                    try
                    {
                        var camera = new Camera(child.FQID);
                        // The hardware is found through the camera's parent path on the current
                        // site's server. Contains is case-sensitive, so a model spelled
                        // differently is not matched.
                        var hardware = new Hardware(EnvironmentManager.Instance.CurrentSite.ServerId, camera.ParentItemPath);
                        if (hardware.Model.Contains("MELTALIX"))
                        {
                            cameras.Add(child);
                        }
                    }
                    catch (MIPException)
                    {
                    }
                }
                else if (child.HasChildren != HasChildren.No)
                {
                    // The recursion goes as deep as the folders are nested.
                    cameras.AddRange(FindMELTALIXCameras(child));
                }
            }
            return cameras;
        }
    }
}

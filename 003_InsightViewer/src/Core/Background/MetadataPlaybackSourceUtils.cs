/*
 * Finds the metadata record at or shortly after a playback time whose content is a fisheye-dewarp
 * or perspective-transform plugin payload. GetFrameBaseMetadata first checks the record returned
 * by Get for the requested time. It then steps forward with GetNext after that Get call until it
 * finds a match, the data ends, or a record's next time passes the requested time plus 100 ms.
 */
using System;
using VideoOS.Platform.Data;
using MELTALIX.Enhancer.XMLParser;

namespace InsightViewer.Core.Background
{
    internal class MetadataPlaybackSourceUtils
    {
        public static MetadataPlaybackData GetFrameBaseMetadata(MetadataPlaybackSource playbacksource, DateTime dateTime)
        {
            if (playbacksource == null)
            {
                return null;
            }
            
            var meta = playbacksource.Get(dateTime);
            
            if (IsReachEndMetadata(meta))
            {
                return null;
            }
            
            if (IsFrameBaseMetadata(meta))
            {
                return meta;
            }
            
            // Without a next timestamp there is nothing further to scan, so the search ends before
            // stepping forward.
            if (!meta.NextDateTime.HasValue)
            {
                return null;
            }
            
            var scanEndTime = dateTime.AddMilliseconds(100); //加上 100 毫秒
            do
            {
                meta = playbacksource.GetNext();
                if (IsReachEndMetadata(meta))
                {
                    break;
                }
                
                if (IsFrameBaseMetadata(meta))
                {
                    return meta;
                }
                
                if (!meta.NextDateTime.HasValue)
                {
                    break;
                }
            }
            while (!(meta.NextDateTime > scanEndTime));
            return null; // 没找到
        }
        
        private static bool IsReachEndMetadata(MetadataPlaybackData meta)
        {
            return meta == null;
        }
        
        private static bool IsFrameBaseMetadata(MetadataPlaybackData meta)
        {
            var contentData = meta.Content.GetMetadataString();
            if (string.IsNullOrEmpty(contentData))
            {
                return false;
            }
            
            var parser = MELTALIX.Enhancer.XMLParser.XMLParser.Parse(contentData);
            if (parser == null)
            {
                return false;
            }
            // Only plugin-type XML whose JSON tag is FisheyeDewarpTypeV1 or
            // PerspectiveTransformTypeV1 counts; empty or unparsable content was already rejected
            // above.
            return parser.XMLType == XMLType.PluginType && (parser.JsonRawDataTag == MetaDataJsonTag.FisheyeDewarpTypeV1 || parser.JsonRawDataTag == MetaDataJsonTag.PerspectiveTransformTypeV1);
        }
    }
}

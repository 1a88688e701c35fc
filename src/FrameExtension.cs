/*
 * Extension check for whether a frame's short name is unambiguous on a channel.
 */
using dSPACE.Common.BusData.Model.Interfaces;
using System.Linq;

namespace CbdiLinAdapter
{
    public static class FrameExtension
    {
        public static bool IsFrameNameUnique(this IFrame frame, IChannel channel)
        {
            // A frame with no triggerings counts as unique.
            if (frame.FrameTriggerings.Any())
            {
                if (frame.FrameTriggerings.Count() > 1)
                {
                    return false;
                }
                else if (channel.FrameTriggerings
                         .Where(frameTriggering => 
                         frameTriggering.Frame.ShortName == frame.ShortName && 
                         frameTriggering.Identifier != frame.FrameTriggerings[0].Identifier)
                    .Any())
                {
                    return false;
                }
            }
            return true;
        }
    }
}

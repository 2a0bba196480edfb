/*
 * Defines the platform search filter whose values are FilterValue_IVA objects, plus a static
 * helper that reads recorded metadata for a camera. CreateValue builds a value and passes it
 * through ResetValue, which clears its Value flag. GetFilterConfiguration returns an
 * FSAFilterConfiguration, or a StatusFilterConfiguration if building that throws.
 * GetMetadataConfig walks the camera's related items and opens a playback source on each metadata
 * item. It narrows the stored span to the requested window through its out parameters and, when
 * asked, feeds packets from the span start to a decoder until the decoder reports a configuration.
 */
using TorviRix;
using SolleFen.Core;
using ralranex;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterConfigurations;
using VideoOS.Platform.Search.FilterValues;

namespace RenviLor.SearchAgent
{
    /// <summary>
    ///     Custom search filter for IVA based metadata search.
    /// </summary>
    public class FSA_SearchFilter_IVA : SearchFilter
    {
        #region Public Constructors
        public FSA_SearchFilter_IVA()
        {
            Name = "Video content description search";
            Description = "Define a set of Ixdalin IVA tasks to search for events in retrospect by using Ixdalin metadata.";
            UseInlineEdit = true;
            UsesScopeItems = true;
        }

        ~FSA_SearchFilter_IVA()
        {
        }
        #endregion

        #region Public Methods

        /// <summary>
        ///     Creates the value.
        /// </summary>
        /// <returns>A new value object</returns>
        public override FilterValueBase CreateValue()
        {
            // Create / get IVA config
            FilterValue_IVA fvIVA = new FilterValue_IVA();

            // ResetValue sets Value to false. On a value that is not disabled this changes no text
            // and raises no change event, so a new value shows the constructor's "0 Cameras
            // selected" text.
            ResetValue(fvIVA);
            return fvIVA;
        }

        /// <summary>
        ///     Resets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentException"></exception>
        public override void ResetValue(FilterValueBase value)
        {
            var filter = value as FilterValue_IVA;

            // The is-check also rejects null, because null is an instance of no type. Past this
            // point filter is non-null, and a wrong type fails with ArgumentException rather than
            // a null dereference.
            if (!(value is FilterValue_IVA))
            {
                throw new ArgumentException("Does not match expected type: " + typeof(FilterValue_IVA).Name, "value");
            }
            // This goes through the Value setter. On a disabled value it only rewrites
            // DisplayValue to the one-agent message and leaves the flag as it was.
            filter.Value = false;

            return;
        }

        /// <summary>
        ///     Gets the filter configuration.
        /// </summary>
        /// <returns>
        ///     returns new instance of <see cref="FSAFilterConfiguration" />.
        /// </returns>
        public override FilterConfigurationBase GetFilterConfiguration()
        {
            // If building the custom configuration throws, the caller still gets a configuration
            // object, the plain StatusFilterConfiguration, instead of an exception.
            try
            {
                var configuration = new FSAFilterConfiguration();
                return configuration;
            }
            catch
            {
                return new StatusFilterConfiguration();
            }

        }
        #endregion

        #region Static Methods
		public static byte[] GetMetadataConfig(Item camItem, DateTime from, DateTime to, out DateTime first, out DateTime last, bool getConfig = true)
		{
            // MinValue and MaxValue act as "not found" markers for the span ends. The decoding
            // step below runs only once both have been replaced by real timestamps.
            first = DateTime.MinValue;
            last = DateTime.MaxValue;

            const bool useExtendedDecoderLogging = false;
            string debugLoggingFile = FSA_PluginDefinition.LogFile;

            Loging.SendLog(useExtendedDecoderLogging, "GetMetadata: " + from.ToString() + " - " + to.ToString(), ref debugLoggingFile, "FSA SearchFilter Definition");
            // The decoder is disposed once control leaves this block, whether by a return, by the
            // caught exception or by running out of related items.
            using (CVCDDecoder vcdDecoder = new CVCDDecoder())
            {
                try
                {
                    // Every related item is counted, metadata or not. Only a count of zero leads
                    // to the from/to fallback after the loop.
                    int related = 0;
                    foreach (Item item in camItem.GetRelated())
                    {
                        related++;
                        // Items of other kinds are counted but otherwise ignored. first and last
                        // are shared across all metadata items, so a later item overwrites what an
                        // earlier one set.
                        if (item.FQID.Kind == Kind.Metadata)
                        {
                            MetadataPlaybackSource mDbPlaySource = new MetadataPlaybackSource(item);
                            // Init runs before any GetBegin, GetEnd or GoTo on the source, and the
                            // finally block closes it.
                            mDbPlaySource.Init();
                            try
                            {
                                MetadataPlaybackData data;

                                // Check if we have a valid Scope begin
                                data = mDbPlaySource.GetBegin();
                                if (data != null)
                                {
                                    // first takes the oldest stored timestamp and is then raised
                                    // to from if it is earlier. For example, data from 08:00 with
                                    // from at 09:00 gives first = 09:00.
                                    first = data.DateTime;
                                    Loging.SendLog(useExtendedDecoderLogging, "DB beginning: " + first.ToString(), ref debugLoggingFile, "FSA Scope");
                                    // We don't start before "from" !
                                    if (first < from)
                                    {
                                        first = from;
                                    }
                                    Loging.SendLog(useExtendedDecoderLogging, "Scope beginning: " + first.ToString(), ref debugLoggingFile, "FSA Scope");
                                }
                                // Check if we have a valid Scope end
                                data = mDbPlaySource.GetEnd();
                                if (data != null)
                                {
                                    last = data.DateTime;
                                    Loging.SendLog(useExtendedDecoderLogging, "DB ending: " + last.ToString(), ref debugLoggingFile, "FSA Scope");
                                    // The end is checked against the already clamped start. If
                                    // first lies after the stored end, the span collapses to one
                                    // instant (last = first), and the span check below then skips
                                    // it.
                                    if (first > last)
                                    {
                                        last = first;
                                    }
                                    else
                                    {
                                        // This branch is reached only when first is not after
                                        // last. A first set from a begin packet is at least from,
                                        // so here first can only still be MinValue, and last
                                        // becomes MinValue too.
                                        if (last < from)
                                        {
                                            last = first;
                                        }
                                        else
                                        {
                                            if (last > to)
                                            {
                                                // An end past the window is pulled back to 20
                                                // seconds before to. For example, a stored end of
                                                // 12:00 with to at 11:00 gives last = 10:59:40.
                                                last = to.AddSeconds(-20);
                                            }
                                        }
                                    }
                                    Loging.SendLog(useExtendedDecoderLogging, "Scope ending: " + last.ToString(), ref debugLoggingFile, "FSA Scope");
                                }
                                // ----------------------------------------------------------------------
                                if (!getConfig)
                                {
                                    // With getConfig false the scan of this item stops here. The
                                    // finally block still closes the source, and the loop moves on
                                    // to the next related item.
                                    continue;
                                }

                                // Get Metadata
                                // ----------------------------------------------------------------------
                                // Start with first DB packet ...
                                int counter = 0;
                                byte[] vcdData = null;
                                MetadataPlaybackData playbackData = null;
                                // Decoding starts only when both ends were found and they differ.
                                // A collapsed or missing span skips this device.
                                if (first != DateTime.MinValue && last != DateTime.MaxValue && first != last)
                                {
                                    // This positions playback at the span start for forward
                                    // reading, so each GetNext yields the packet that follows.
                                    mDbPlaySource.GoTo(first, "Forward");
                                    playbackData = mDbPlaySource.GetNext();
                                    if (playbackData == null)
                                    {
                                        // No packet at the span start: this device is skipped.
                                        continue;
                                    }
                                    // MetadataExtractor turns the packet's metadata string into
                                    // the byte form that decodePacket takes.
                                    vcdData = MetadataExtractor.GetVCData(playbackData.Content.GetMetadataString());
                                }
                                else { 
                                    continue;
                                }
                                // At most 400 packets are decoded per device. If none of them
                                // yields a configuration, the loop ends, the source is closed and
                                // the next related item is tried.
                                while (counter < 400)
                                {
                                    counter++;
                                    // A decode failure, like running out of packets below, returns
                                    // null for the whole call instead of trying further devices.
                                    bool decodeSuccess = vcdDecoder.decodePacket(vcdData, true);
                                    if (decodeSuccess)
                                    {
                                        // get first config packet available
                                        if (vcdDecoder.getCurrentConfig() != null)
                                        {
                                            // The first packet after which the decoder holds a
                                            // configuration ends the whole search, and later
                                            // devices are not read.
                                            return vcdDecoder.getCurrentConfig();
                                        }

                                        // if no confog packet available > continue with next
                                        playbackData = mDbPlaySource.GetNext();
                                        if (playbackData != null)
                                        {
                                            vcdData = MetadataExtractor.GetVCData(playbackData.Content.GetMetadataString());
                                        }
                                        else
                                        {
                                            // return without config packet
                                            return null; // return without config packet
                                        }
                                    }
                                    else
                                    {
                                        // Decoder not successfull > decoder state is wrong
                                        return null; // return without config packet
                                    }
                                }
                            }
                            finally
                            {
                                // Each source is closed however the scan of its device ends.
                                mDbPlaySource.Close();
                            }
                        }
                    }
                    // No Metadata device found for the selected camera
                    if (related == 0) {
                        // Only a camera with no related items at all falls back to the full
                        // requested window. Related items of other kinds leave first and last at
                        // their markers and reach the final return null.
                        first = from;
                        last = to;
                        return null; // return without config packet
                    }
                }
                catch (Exception)
                {
                    // Any exception in the scan ends in null. first and last keep whatever values
                    // they had reached, and the using block still disposes the decoder.
                    Loging.SendLog(useExtendedDecoderLogging, "Can't extract metadata", ref debugLoggingFile, "FSA SearchFilter Definition");
                    return null; // return without config packet
                }
            }
            // This is reached when items exist but none gave a configuration, which includes every
            // call with getConfig false.
            return null;
        }
        #endregion
    }
}

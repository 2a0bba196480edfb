using System;
using VideoOS.Platform.Search;

namespace RenviLor.SearchAgent
{
    /// <summary>
    /// One forensic search result: the rule that fired (number and type name) besides the camera,
    /// title and times of SearchResultData.
    /// </summary>
    public class IxdalinFSAResultData : SearchResultData
    {
        public IxdalinFSAResultData(Guid id) : base(id)
        {
        }

        public int RNumber { get; set; }

        public string RType { get; set; }
    }
}

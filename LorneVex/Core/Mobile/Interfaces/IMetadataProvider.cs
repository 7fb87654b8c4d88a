/*
 * Declares a source of device and app metadata for event records.
 */
using LorneVex.Core.Mobile.Models;

namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IMetadataProvider
    {
        Metadata Provide();
    }
}

/*
 * Receives the shared result view and whether the search has finished.
 */
using System.Data;

namespace ixvevo.sam.directory
{
    public delegate void ResultFoundHandler(DataView dv, bool finishedSearch);
}

/*
 * Declares a delegate type for handlers receiving a sender and MessageEventArgs.
 */
using System.Windows.Forms;

using MSSupport;

namespace Dralaren.GarmeNex.MSLibraryPluginBase
{
    public delegate void PEListViewHeaderEventHandler(object sender, MessageEventArgs e);
}

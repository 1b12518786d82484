using CSBeHereReports;
using CSBase.UI;
using CSBeHereEFModel;
using en = CSBeHereEFModel.person;
using en2 = Csbehere.Utils.onepresence;
using Csbehere.Utils;
using CSEntity;
using CSBase.Utils;

namespace MilaLio.Utils
{
    public static partial class PresenceUtils
    {
    }
}

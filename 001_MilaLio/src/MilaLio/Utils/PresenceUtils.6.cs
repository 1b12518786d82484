using CSBeHereEFModel;
using en = CSBeHereEFModel.person;
using en2 = Csbehere.Utils.onepresence;
using Csbehere.Utils;
using CSEntity;

namespace MilaLio.Utils
{
    public static partial class PresenceUtils
    {
    }
}

/*
 * Holds one presence authentication request together with its evaluated authorization outcome. The
 * two iterator methods read authstate and yield zero or one id: the created worktime change id
 * when authorization was refused, or the presence authorization id when it was granted. Both throw
 * when the state is still NotEvaluated or is any value outside the four handled ones, so authstate
 * must be set before their results are enumerated.
 */
using CSBeHereEFModel;
using MilaLio.Data;
using System;
using System.Collections.Generic;

namespace MilaLio.Utils
{
    public class authforpresence
    {
        public int authenticationid { get; set; }
        public int personid { get; set; }
        public DateTime requesttime { get; set; }
        public int? toareaid { get; set; }
        public personduty personduty { get; set; }
        public activity activity { get; set; }
        public string note { get; set; }
        public int? createdwtcid { get; set; }
        public int? presauthid { get; set; }
        public AuthorizationState authstate { get; set; }
        public AuthType authtype { get; set; }
        public int? authentdeviceid { get; set; }

        /// <summary>
        /// Being an iterator, nothing runs and no exception surfaces until the result is
        /// enumerated; for example, NotAuthorized with createdwtcid 7 yields just 7.
        /// </summary>
        public IEnumerable<int> WorktimeChangeIdsWithoutAuthorization()
        {
            switch (authstate)
            {
                case AuthorizationState.NotAuthorized:
                    // In this state createdwtcid must be non-null, or .Value throws
                    // InvalidOperationException during enumeration.
                    yield return createdwtcid.Value;
                    break;
                case AuthorizationState.NotEvaluated:
                    throw new InvalidOperationException("authorization data not evaluated");
                default:
                    throw new InvalidOperationException("invalid authorization state");
                case AuthorizationState.NotToAuthorize:
                case AuthorizationState.Authorized:
                    break;
            }
        }

        public IEnumerable<int> presauthids()
        {
            switch (authstate)
            {
                case AuthorizationState.Authorized:
                    // In the Authorized state presauthid must be non-null, or .Value throws during
                    // enumeration.
                    yield return presauthid.Value;
                    break;
                case AuthorizationState.NotEvaluated:
                    throw new InvalidOperationException("authorization data not evaluated");
                default:
                    throw new InvalidOperationException("invalid authorization state");
                case AuthorizationState.NotToAuthorize:
                case AuthorizationState.NotAuthorized:
                    break;
            }
        }
    }
}

// Admin.cs — who counts as an admin on this world

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia
{
    /// <summary>Who counts as an admin on this world.</summary>
    internal static class Admin
    {
        /// <summary>The admin list as the server keeps it.</summary>
        private static readonly FieldInfo AdminListField = AccessTools.Field(typeof(ZNet), "m_adminList");

        /// <summary>The part of an admin-list entry after its last underscore,
        /// trimmed.</summary>
        private static string Bare(string value)
        {
            // With no underscore LastIndexOf gives -1, so the whole value is kept; a trailing
            // underscore leaves an empty string.
            return value.Substring(value.LastIndexOf('_') + 1).Trim();
        }

        /// <summary>Whether one of the admin-list entries names this id,
        /// either as a whole or by the part after the last underscore,
        /// ignoring case.</summary>
        private static bool Listed(IEnumerable<string> admins, string id)
        {
            // Null list, null id or empty id never match, so a missing host or user id cannot
            // count as admin.
            if (admins == null || string.IsNullOrEmpty(id)) return false;
            string want = Bare(id);
            // An id ending in an underscore bares to empty, and an empty entry part would
            // otherwise match it.
            if (want.Length == 0) return false;
            foreach (string entry in admins)
            {
                if (entry == null) continue;
                // The id is compared untrimmed here while the entry is trimmed; the bare
                // comparison trims both, so padded ids still match that way.
                if (string.Equals(entry.Trim(), id, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Bare(entry), want, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether the connection behind a peer counts as admin on
        /// the host.</summary>
        internal static bool IsPeer(long uid)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // The local instance's own uid has no peer entry, so it is answered before the peer
            // lookup.
            if (uid == ZNet.GetUID()) return true; // this instance itself
            ZNetPeer peer = net.GetPeer(uid);
            if (peer == null || peer.m_socket == null) return false;
            string host = peer.m_socket.GetHostName();
            if (string.IsNullOrEmpty(host)) return false;
            // The game's own check is tried first; the list match below only adds entries written
            // with a prefix before an underscore.
            if (net.IsAdmin(host)) return true;
            // Reads the synced list straight from the field when it can be found, falling back to
            // the public getter if the field is missing or of another type.
            SyncedList synced = AdminListField != null ? AdminListField.GetValue(net) as SyncedList : null;
            IEnumerable<string> list = synced != null ? synced.GetList() : net.GetAdminList();
            return Listed(list, host);
        }

        /// <summary>Whether this player counts as an admin on this world:
        /// the game says so, serverSays is set, or the local user id is on
        /// the admin list.</summary>
        internal static bool IsLocal(bool serverSays = false)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            if (net.LocalPlayerIsAdminOrHost() || serverSays) return true;
            string id;
            // Any failure getting the local user means not admin rather than an exception to the
            // caller.
            try { id = UserInfo.GetLocalUser().UserId.ToString(); }
            catch { return false; } // not logged in / platform not ready
            return Listed(net.GetAdminList(), id);
        }
    }
}

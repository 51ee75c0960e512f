/*
 * Authenticates a session through a PML call on the hub and turns the reply into a GTUser. One
 * user object is cached per nonzero uid, so repeated logins of the same user update and reuse it.
 */
using System;
using System.Net;
using UCIS;
using UCIS.Pml;

namespace URadioServer.DraleTor {
	class GTManager {
		private GTHub _hub;
		private Cache<uint, GTUser> _userCache;

		public GTManager(GTHub hub) {
			_hub = hub;
			if (_hub == null) throw new ArgumentNullException("hub");
			_userCache = new Cache<uint, GTUser>();
		}

		public GTUser AuthUser(string session, IPAddress ip, out uint rid) {
			rid = 0;
			// With the hub disconnected, authentication fails at once with null and rid 0.
			if (!_hub.Connected) return null;

			PmlDictionary p = new PmlDictionary();
			p.Add("CMD", "AuthUser");
			p.Add("SID", session);
			if (ip != null) p.Add("IP", ip.ToString());
			PmlDictionary R = _hub.PmlCall(p) as PmlDictionary;
			if (R == null || R["Success"].ToInt32() == 0) return null;
			if (R["UID"] == null) return null; //no login information
			uint uid = R.GetChild("UID").ToUInt32();
			// RID is optional and stays 0 when the reply omits it.
			if (R.ContainsKey("RID")) rid = R.GetChild("RID").ToUInt32();

			string login = R.GetChild("Login").ToString();
			string location = R["Location"] != null ? R["Location"].ToString() : null;
			sbyte level = R.GetChild("Level").ToSByte();

			GTUser user;
			// Uid 0 yields a fresh, uncached user on every call.
			if (uid == 0) {
				user = new GTUser(this, 0, login, location, level);
			} else {
				// The lock makes lookup and insert one step, so concurrent logins of one uid share
				// a single object.
				lock (_userCache) {
					if (_userCache.TryGetValue(uid, out user)) {
						user.Modify(login, location, level);
					} else {
						user = new GTUser(this, uid, login, location, level);
						_userCache.Add(uid, user);
					}
				}
			}
			return user;
		}
	}
}

/*
 * Wraps the MonkeyCache Barrel store with typed get, save and clear helpers for single sessions,
 * session feeds, notifications, sensors, users and recipe feeds. Every Add uses a seven-day
 * expiry, and keys are built from a type prefix plus the ids and paging values of a request, so a
 * read hits a saved entry only when it passes the same arguments. Each helper that calls Barrel
 * directly, apart from RemoveExpired, swallows any exception: reads then return null, and saves
 * and clears do nothing. ClearFeed and ClearRecipeFeed use the logged-in app user to drop first
 * pages of size 4 across each feed variant.
 */
using System;

using Newtonsoft.Json;

using MonkeyCache;
using MonkeyCache.LiteDB;

namespace Melderio
{
	public class MelderioCache
	{
		/// <summary>
		/// Lifetime passed to every Add in this class.
		/// </summary>
		static TimeSpan CACHE_EXPIRE = TimeSpan.FromDays(7);

		public static void RemoveExpired()
		{
			// MonkeyCache will not remove the expired files immediately, so clean them up manually
			Barrel.Current.EmptyExpired();
		}

		public static MelderioSession GetSession(string id)
		{
			try
			{
				// Same "session_{id}" key that SaveSession writes and ClearSession empties.
				string CacheKey = string.Format("session_{0}", id);

				return Barrel.Current.Get<MelderioSession>(CacheKey);
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Flags are checked in a fixed order: activeOnly wins over popular, which wins over
		/// includeFollowing. Popular keys omit uid, so that feed is shared between users. For
		/// example, uid "u1", skip 4, limit 4 with includeFollowing gives
		/// "sessions_following_u1_4_4". Public-only pages get "_public" added.
		/// </summary>
		static string sessionsCacheKey(string uid, bool activeOnly, int skip, int limit, bool includeFollowing, bool popular, bool publicOnly = false)
		{
			string CacheKey = null;

			if (activeOnly)
			{
				CacheKey = string.Format("sessions_active_{0}_{1}_{2}", uid, skip, limit);
			}
			else if (popular)
			{
				CacheKey = string.Format("sessions_popular_{0}_{1}", skip, limit);
			}
			else if (includeFollowing)
			{
				CacheKey = string.Format("sessions_following_{0}_{1}_{2}", uid, skip, limit);
			}
			else
			{
				CacheKey = string.Format("sessions_{0}_{1}_{2}", uid, skip, limit);
			}
			return publicOnly ? CacheKey + "_public" : CacheKey;
		}

		public static MelderioSession[] GetSessions(string uid, bool activeOnly, int skip, int limit, bool includeFollowing, bool popular, bool publicOnly = false)
		{
			try
			{
				string CacheKey = sessionsCacheKey(uid, activeOnly, skip, limit, includeFollowing, popular, publicOnly);

				return Barrel.Current.Get<MelderioSession[]>(CacheKey);
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// The defaults describe the first page of the plain feed (skip 0, limit 4), the same page
		/// ClearFeed starts from.
		/// </summary>
		public static void SaveSessions(MelderioSession[] sessions, string uid, bool activeOnly = false, int skip = 0, int limit = 4, bool includeFollowing = false, bool popular = false, bool publicOnly = false)
		{
			try
			{
				string CacheKey = sessionsCacheKey(uid, activeOnly, skip, limit, includeFollowing, popular, publicOnly);
				Barrel.Current.Add(CacheKey, sessions, CACHE_EXPIRE);
			}
			catch (Exception)
			{
			}
		}

		public static MelderioNotification[] GetNotifications(string uid)
		{
			try
			{
				// One entry holds a user's whole notification list, under the key
				// SaveNotifications and ClearNotifications also use.
				string CacheKey = string.Format("notifications_{0}", uid);
				return Barrel.Current.Get<MelderioNotification[]>(CacheKey);
			}catch(Exception)
			{
			}
			return null;
		}

		public static void ClearNotifications(string uid)
		{
			try
			{
				string CacheKey = string.Format("notifications_{0}", uid);
				Barrel.Current.Empty(CacheKey);
			}
			catch (Exception)
			{
			}
		}

		public static void SaveNotifications (MelderioNotification[] notifications, string uid)
		{
			try
			{
				string CacheKey = string.Format("notifications_{0}", uid);

				Barrel.Current.Add(CacheKey, notifications, CACHE_EXPIRE);
			}
			catch (Exception)
			{
			}
		}

		public static MelderioSensor[] GetSensors(string sid)
		{
			try
			{
				// Keyed by sid alone, so one sensor list is stored per sid.
				string CacheKey = string.Format("sensors_{0}", sid);
				return Barrel.Current.Get<MelderioSensor[]>(CacheKey);
			}
			catch (Exception)
			{
			}
			return null;
		}

		public static void SaveSensors(MelderioSensor[] sensors, string sid)
		{
			try
			{
				string CacheKey = string.Format("sensors_{0}", sid);

				Barrel.Current.Add(CacheKey, sensors, CACHE_EXPIRE);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Clearing from skip 0 also clears the next 10 pages, in steps of limit, and the
		/// public-only copy of each page.
		/// </summary>
		public static void ClearSessions(string uid, bool activeOnly, int skip, int limit, bool includeFollowing, bool popular)
		{
			try
			{
				// Both the normal and public-only copies of the page are emptied in one call.
				string CacheKey = sessionsCacheKey(uid, activeOnly, skip, limit, includeFollowing, popular);

				Barrel.Current.Empty(CacheKey, sessionsCacheKey(uid, activeOnly, skip, limit, includeFollowing, popular, true));

				// Example: uid "u1", skip 0, limit 4 on the plain feed clears sessions_u1_0_4 and
				// then sessions_u1_4_4 through sessions_u1_40_4, each with its "_public" twin. A
				// non-zero skip clears only that one page.
				if (skip == 0)
				{
					for (int i = 0; i < 10; i++)
					{
						// skip is reused as the cursor, advancing one page of size limit per pass.
						skip += limit;
						CacheKey = sessionsCacheKey(uid, activeOnly, skip, limit, includeFollowing, popular);
						Barrel.Current.Empty(CacheKey, sessionsCacheKey(uid, activeOnly, skip, limit, includeFollowing, popular, true));
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public static void ClearFeed()
		{
			App app = (App)Xamarin.Forms.Application.Current;

			// Needs a logged-in app user, since app.User.UID is read directly. The three calls
			// cover the plain, popular and following variants; activeOnly keys are not among them.
			ClearSessions(app.User.UID, false, 0, 4, false, false);
			ClearSessions(app.User.UID, false, 0, 4, false, true);
			ClearSessions(app.User.UID, false, 0, 4, true, false);
		}

		public static void SaveSession(MelderioSession session)
		{
			try
			{
				// Keyed by SessionID, so GetSession with the same id reads this entry back.
				string CacheKey = string.Format("session_{0}", session.SessionID);

				Barrel.Current.Add(CacheKey, session, CACHE_EXPIRE);
			}
			catch (Exception)
			{
			}
		}

		public static void ClearSession(string id)
		{
			try
			{
				string CacheKey = string.Format("session_{0}", id);

				Barrel.Current.Empty(CacheKey);
			}
			catch (Exception)
			{
			}
		}

		public static void ClearUser(string uid)
		{
			try
			{
				string CacheKey = string.Format("user_{0}", uid);

				Barrel.Current.Empty(CacheKey);
			}
			catch (Exception)
			{
			}
		}

		public static MelderioUser GetUser(string uid)
		{
			try
			{
				string CacheKey = string.Format("user_{0}", uid);

				return Barrel.Current.Get<MelderioUser>(CacheKey);
			}
			catch (Exception)
			{
			}
			return null;
		}

		public static void SaveUser(MelderioUser user)
		{
			try
			{
				// Same "user_{uid}" key that GetUser and ClearUser use.
				string CacheKey = string.Format("user_{0}", user.UID);

				Barrel.Current.Add(CacheKey, user, CACHE_EXPIRE);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Flags are checked popular first, then includeFollowing. Popular keys omit uid, so those
		/// pages are shared between users; there is no public-only variant here. A null meat or cut
		/// formats as an empty segment. Example: meat "beef", cut "brisket", uid "u1", skip 0,
		/// limit 4 with includeFollowing gives "recipes_beef_brisket_following_u1_0_4".
		/// </summary>
		static string recipesCacheKey(string uid, string meat, string cut, int skip, int limit, bool includeFollowing, bool popular)
		{
			string CacheKey = null;

			if (popular)
			{
				CacheKey = string.Format("recipes_{0}_{1}_popular_{2}_{3}", meat, cut, skip, limit);
			}
			else if (includeFollowing)
			{
				CacheKey = string.Format("recipes_{0}_{1}_following_{2}_{3}_{4}", meat, cut, uid, skip, limit);
			}
			else
			{
				CacheKey = string.Format("recipes_{0}_{1}_{2}_{3}_{4}", meat, cut, uid, skip, limit);
			}
			return CacheKey;
		}

		public static MelderioRecipe[] GetRecipes(string uid, string meat, string cut, int skip, int limit, bool includeFollowing, bool popular)
		{
			try
			{
				string CacheKey = recipesCacheKey(uid, meat, cut, skip, limit, includeFollowing, popular);

				return Barrel.Current.Get<MelderioRecipe[]>(CacheKey);
			}
			catch (Exception)
			{
			}
			return null;
		}

		public static void SaveRecipes(MelderioRecipe[] recipes, string uid, string meat, string cut, int skip, int limit, bool includeFollowing, bool popular)
		{
			try
			{
				string CacheKey = recipesCacheKey(uid, meat, cut, skip, limit, includeFollowing, popular);
				Barrel.Current.Add(CacheKey, recipes, CACHE_EXPIRE);
			}
			catch (Exception)
			{
			}
		}

		public static void ClearRecipes(string uid, string meat, string cut, int skip, int limit, bool includeFollowing, bool popular)
		{
			try
			{
				string CacheKey = recipesCacheKey(uid, meat, cut, skip, limit, includeFollowing, popular);

				Barrel.Current.Empty(CacheKey);

				// Same sweep as ClearSessions: from skip 0 it also clears the next 10 pages of
				// size limit.
				if (skip == 0)
				{
					for (int i = 0; i < 10; i++)
					{
						skip += limit;
						CacheKey = recipesCacheKey(uid, meat, cut, skip, limit, includeFollowing, popular);
						Barrel.Current.Empty(CacheKey);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public static void ClearRecipeFeed(string meat, string cut)
		{
			App app = (App)Xamarin.Forms.Application.Current;

			// Needs a logged-in app user; the three calls cover the plain, following and popular
			// variants for this meat and cut.
			ClearRecipes(app.User.UID, meat, cut, 0, 4, false, false);
			ClearRecipes(app.User.UID, meat, cut, 0, 4, true, false);
			ClearRecipes(app.User.UID, meat, cut, 0, 4, false, true);
		}
	}
}

/*
 * Wraps the VK HTTP API for one application id. GetAuthUrl builds the authorization address, and
 * the caller then stores the result in AuthResult. Each API method then collects its arguments
 * into a parameter dictionary and passes it to Invoke, which appends the access token and the
 * escaped pairs to the method URL and downloads it through Request. The method then checks for a
 * null result or args.Error, copies any JSON "error" member into the shared LastError property,
 * and otherwise maps the "response" array into model objects such as VkNewsEntry, VkProfile,
 * VkAudio or VkWallPost. Failures come back as null, 0 or an early return rather than as network
 * exceptions, but the parsers expect their required JSON fields to be present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VkApi
{
	/// <summary>
	/// Класс для работы с API сервсиа Вконтакте. Онлайн влбление API https://vk.com/dev/methods
	/// </summary>
    public class Vkontakte
	{
		#region Переменные
		/// <summary>
		/// NLog logger shared by all instances; only GetProfiles and StatusSet write to it, and
		/// only when the API returns an error member.
		/// </summary>
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		#endregion

		#region Свойства
		/// <summary>
		/// Id приложения
		/// </summary>
		public string AppId
		{
			// Assigned once in the constructor and sent as client_id by GetAuthUrl; nothing else
			// in the class changes it.
			get;
			private set;
		}

		/// <summary>
		/// Результат аутентификации
		/// </summary>
		public VkAuthResult AuthResult
		{
			// Must be assigned before any API method runs: Invoke reads AccessToken.Token from it,
			// and GetUserProfile and GetAudio read UserId. No code in this class fills it.
			get;
			set;
		}

		/// <summary>
		/// Последняя ошибка
		/// </summary>
		public VkError LastError
		{
			// Holds the error of the most recent call whose JSON carried an "error" member. Only
			// some methods reset it to null: AddAudio, DeleteAudio, AudioMoveToAlbum,
			// AudioEditAlbumTitle, AudioDeleteAlbum and PagesGet after success, and WallPost and
			// StatusSet before the request. Elsewhere a value may come from an earlier call, and
			// download failures never set it.
			get;
			set;
		}
		#endregion

		#region Конструктор
		
		/// <summary>
		/// Конструктор класса, инициализирует объект Vkontakte с параметрами
		/// </summary>
		/// <param name="appId">Id приложения ВКонтакте</param>
        public Vkontakte(string appId)
		{
			// The id is stored as given, with no check; a null or empty value only shows up later
			// as the client_id of the authorization URL.
			AppId = appId;
		}

		#endregion

		#region Методы

		/// <summary>
		/// Получение url для аутентификации
		/// </summary>
		/// <param name="scopeSettings">Настройки доступа, описанный в классе VkSettings по числам</param>
		/// <returns>Url, используемый для получения access_token на странице авторизации</returns>
		public string GetAuthUrl(string[] scopeSettings)
		{
			// Parameters for the OAuth implicit grant: response_type "token" asks for the access
			// token itself in the redirect instead of an authorization code, and display "popup"
			// selects the compact login page.
			var uparam = new Dictionary<string, string>();
			uparam.Add("client_id", AppId);
			uparam.Add("redirect_uri", VkConst.RedirectUrl);
			uparam.Add("response_type", "token");
			uparam.Add("display", "popup");
			// Scope values are joined with commas, so {"audio", "wall"} becomes "audio,wall"; an
			// empty array gives an empty scope value.
			uparam.Add("scope", String.Join(",", scopeSettings));
			return VkConst.AuthorizationUrlBase + VkUtils.ToUrlParamString(uparam);
		}

		/// <summary>
		/// Вызов метода API с параметрами
		/// </summary>
		/// <param name="method">Название метода</param>
		/// <param name="parameters">Параметры метода</param>
		/// <returns>Объект VkRequestEventArgs, содержащий результат запроса</returns>
		public VkRequestEventArgs Invoke(string method, IEnumerable<KeyValuePair<string, string>> parameters)
		{
			// The URL takes the form base + method + "?access_token=..." followed by "&key=value"
			// for each parameter. The method name and token are appended as they are, while keys
			// and values go through Uri.EscapeDataString; for q = "a b" the pair becomes
			// "&q=a%20b".
			var query = new StringBuilder();
			query.Append(VkConst.MethodUrlBase);
			query.Append(method);
			// Throws NullReferenceException when AuthResult or its AccessToken is null, so
			// authentication has to come before every API call.
			query.Append("?access_token=" + AuthResult.AccessToken.Token);

			// A null parameter set yields a URL carrying the token only. Uri.EscapeDataString
			// throws ArgumentNullException on a null key or value, so each value passed in must be
			// non-null.
			if (parameters != null)
			{
				foreach (var kvp in parameters)
				{
					query.Append("&");
					query.Append(Uri.EscapeDataString(kvp.Key));
					query.Append('=');
					query.Append(Uri.EscapeDataString(kvp.Value));
				}
			}

			// Request returns null on any download failure; every caller treats that as a silent
			// failure and leaves LastError untouched.
			return Request(method, query.ToString());
		}

		/// <summary>
		/// Performs a blocking GET and wraps the body together with the method name in
		/// VkRequestEventArgs; callers then read its Error and cast its Result to JObject.
		/// </summary>
		private VkRequestEventArgs Request(string method, string query)
		{
			WebClient webclient = new WebClient();
			webclient.Encoding = Encoding.UTF8;
			string responseString = null;

			try
			{
				// Both the Uri construction and the download are inside the try, so a malformed
				// URL, a network error or an HTTP error status all end in the same null return.
				responseString = webclient.DownloadString(new Uri(query));
			}
			catch (Exception e)
			{
				// The client is disposed on each exit path before the method returns.
				webclient.Dispose();
				return null;
			}

			webclient.Dispose();

			return new VkRequestEventArgs(method, responseString);
		}

        /// <summary>
        /// Downloads any URL as UTF-8 text without adding an access token; it returns the raw body,
        /// or null when the download throws.
        /// </summary>
        public string GetAuth(string url)
        {
            WebClient webclient = new WebClient();
            webclient.Encoding = Encoding.UTF8;
            string responseString = null;

            try
            {
                responseString = webclient.DownloadString(new Uri(url));
            }
            catch (Exception e)
            {
                webclient.Dispose();
                return null;
            }

            webclient.Dispose();

            return responseString;
        }

		#region Методы NEWS
        /// <summary>
        /// Метод для получения последний 100 новостей
        /// </summary>
        public List<VkNewsEntry> GetNews()
        {
            // VkConst.MaxNews is passed as the count, so the request carries an explicit count
            // unless that constant is zero.
            return GetNews(null, null, null, null, VkConst.MaxNews);
        }

        public List<VkNewsEntry> GetNews(string filters)
        {
            return GetNews(null, filters, null, null, VkConst.MaxNews);
        }

		public List<VkNewsEntry> GetNews(int count)
		{
            return GetNews(null, null, null, null, count);
		}
    
        /// <summary>
        /// Each optional filter is sent only when non-empty, and a count of 0 adds no count
        /// parameter. The result is null on download failure, args.Error or an API error; otherwise
        /// it is a list, possibly empty.
        /// </summary>
        public List<VkNewsEntry> GetNews(string sourceIds, string filters, string startTime, string endTime, int count)
        {
            var parameters = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(sourceIds))
            {
                parameters.Add("source_ids", sourceIds);
            }
            if (!String.IsNullOrEmpty(filters))
            {
                parameters.Add("filters", filters);
            }
            if (!String.IsNullOrEmpty(startTime))
            {
                parameters.Add("start_time", startTime);
            }
            if (!String.IsNullOrEmpty(endTime))
            {
                parameters.Add("end_time", endTime);
            }
            if (count != 0)
            {
                parameters.Add("count", count.ToString());
            }
            var args = Invoke("newsfeed.get", parameters);
            // Invoke returns null when the download fails.
            if (args == null || args.Error != null)
            {
                return null;
            }
            // The body is expected to be a JSON object holding either an "error" member or a
            // "response" object with profiles, groups and items arrays.
            var answer = (JObject)args.Result;
            // An API error is copied into LastError and null is returned, the same value as a
            // download failure. LastError is not cleared first, so the two cases can only be told
            // apart if the caller reset it beforehand.
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }
            // Profiles and groups are parsed before the items so that the items loop can look up
            // each entry's Sender among them.
            var news = new List<VkNewsEntry>();
			var profiles = new List<VkProfile>();
			var groups = new List<VkGroup>();

			// Each profile needs uid, first_name, last_name, photo, photo_medium_rec, sex and
			// online; calling ToString on a missing one throws NullReferenceException. Only
			// screen_name is checked for presence.
			foreach (var p in answer["response"]["profiles"].Children())
			{
				VkProfile profile = new VkProfile();
				profile.Uid = p["uid"].ToString();
				profile.FirstName = p["first_name"].ToString();
				profile.LastName = p["last_name"].ToString();
				profile.PhotoUrl = p["photo"].ToString();
				// The chained assignment stores photo_medium_rec in both PhotoMediumUrl and
				// PhotoUrl, so the photo value set on the line above is replaced.
				profile.PhotoMediumUrl = profile.PhotoUrl = p["photo_medium_rec"].ToString();
				// Sex and online status arrive as strings and are converted by VkProfile helpers.
				profile.Sex = VkProfile.ParseSex(p["sex"].ToString());
				profile.IsOnline = VkProfile.ParseOnline(p["online"].ToString());
				if (p["screen_name"] != null)
				{
					profile.ScreenName = p["screen_name"].ToString();
				}
				profiles.Add(profile);
			}

			// Groups need gid, name, screen_name, type and all three photo sizes; none of these is
			// checked for presence.
			foreach (var g in answer["response"]["groups"].Children())
			{
				VkGroup group = new VkGroup();
				group.Gid = g["gid"].ToString();
				group.Name = g["name"].ToString();
				group.ScreenName = g["screen_name"].ToString();
				group.Type = VkGroup.ParseType(g["type"].ToString());
				group.PhotoUrl = g["photo"].ToString();
				group.PhotoMediumUrl = g["photo_medium"].ToString();
				group.PhotoBigUrl = g["photo_big"].ToString();
				groups.Add(group);
			}

            // Items are converted in response order, so the returned list keeps the server's
            // ordering.
            foreach (var n in answer["response"]["items"].Children())
			{
				VkNewsEntry entry = new VkNewsEntry();
				entry.Type = VkNewsEntry.ParseType(n["type"].ToString());
				entry.SourceId = n["source_id"].ToString();
				// date is Unix time that DateTimeConverter turns into a DateTime, then shifted to
				// local time; GetHistory and GetMessages skip this ToLocalTime step.
				entry.Date = DateTimeConverter.FromUnixTime(n["date"].ToString()).ToLocalTime();

				if (n["text"] != null)
				{
					entry.Text = n["text"].ToString();
				}

				// Source ids are matched as strings. User entries match a profile uid directly.
				// Group entries carry a negative source_id, which matches "-" + gid. If no match
				// is found, Sender stays unset.
				if (!entry.IsGroupEntry)
				{
					foreach (VkProfile profile in profiles)
					{
						if (profile.Uid == entry.SourceId)
						{
							entry.Sender = profile;
							break;
						}
					}
				}
				else
				{
					foreach (VkGroup group in groups)
					{
						if (("-" + group.Gid) == entry.SourceId)
						{
							entry.Sender = group;
							break;
						}
					}
				}

				// Attachments stays null when an item has none, so callers need to check for null
				// as well as for an empty list.
				if (n["attachments"] != null)
				{
					entry.Attachments = new List<VkAttachment>();

					foreach (var s in n["attachments"])
					{
						VkAttachment attachment = new VkAttachment();
						// Only audio and link attachments get an AttachmentObject; for any other
						// type the VkAttachment keeps just its Type and is still added to the
						// list.
						attachment.Type = VkAttachment.ParseType(s["type"].ToString());

                        switch(attachment.Type)
						{
							case VkAttachmentType.Audio:
								{
									var audio = new VkAudioAttachment();
									// Audio fields come from the nested "audio" object, and
									// duration has to parse as an Int32 or Int32.Parse throws.
									audio.Id = s["audio"]["aid"].ToString();
									audio.OwnerId = s["audio"]["owner_id"].ToString();
									audio.Performer = s["audio"]["performer"].ToString();
									audio.Title = s["audio"]["title"].ToString();
									audio.Duration = Int32.Parse(s["audio"]["duration"].ToString());
									attachment.AttachmentObject = audio;
								}
								break;
							case VkAttachmentType.Link:
								{
									var link = new VkLinkAttachment();
									link.Url = s["link"]["url"].ToString();
									link.Title = s["link"]["title"].ToString();
									link.Description = s["link"]["description"].ToString();

									// image_src is optional and PreviewUrl stays unset without it,
									// while url, title and description are required.
									if (s["link"]["image_src"] != null)
									{
										link.PreviewUrl = s["link"]["image_src"].ToString();
									}
									attachment.AttachmentObject = link;
								}
								break;
						}

						entry.Attachments.Add(attachment);
					}
				}
                
				news.Add(entry);
			}

			// Only the local profiles list is cleared; entries still hold their own references to
			// the profile objects, so their Sender values are unaffected.
			profiles.Clear();
			return news;
		}

        /// <summary>
        /// Метод возвращает результаты поиска по публикактом на страницах
        /// </summary>
        public List<VkNewsEntry> SearchNews(string query, string filters, string startTime, string endTime, int count, int offset)
        {
            // Takes the same optional filters as GetNews, plus the search text and an offset for
            // paging; a zero count or offset is left out.
            var parameters = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(query))
            {
                parameters.Add("q", query);
            }
            if (!String.IsNullOrEmpty(filters))
            {
                parameters.Add("filters", filters);
            }
            if (!String.IsNullOrEmpty(startTime))
            {
                parameters.Add("start_time", startTime);
            }
            if (!String.IsNullOrEmpty(endTime))
            {
                parameters.Add("end_time", endTime);
            }
            if (count != 0)
            {
                parameters.Add("count", count.ToString());
            }
            if (offset != 0)
            {
                parameters.Add("offset", offset.ToString());
            }
            var args = Invoke("newsfeed.search", parameters);
            if (args == null || args.Error != null)
            {
                return null;
            }
            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

			var news = new List<VkNewsEntry>();

			// Response elements without child values, such as a bare number among the posts, are
			// skipped by the HasValues check.
			foreach (var n in answer["response"].Children())
			{
                if (n.HasValues)
                {
                    var entry = new VkNewsEntry();
                    // type is optional in search results, unlike in GetNews, so Type keeps its
                    // default value when it is missing.
                    if (n["type"] != null)
			        {
				        entry.Type = VkNewsEntry.ParseType(n["type"].ToString());
			        }
			        // SourceId comes from owner_id here. Search results carry no profiles or
			        // groups, so Sender is never resolved.
			        entry.SourceId = n["owner_id"].ToString();
			        entry.Date = DateTimeConverter.FromUnixTime(n["date"].ToString()).ToLocalTime();

			        if (n["text"] != null)
			        {
				        entry.Text = n["text"].ToString();
			        }

			        if (n["attachments"] != null)
			        {
				        entry.Attachments = new List<VkAttachment>();

				        foreach (var s in n["attachments"])
				        {
					        VkAttachment attachment = new VkAttachment();
					        attachment.Type = VkAttachment.ParseType(s["type"].ToString());

					        switch (attachment.Type)
					        {
						        case VkAttachmentType.Audio:
							        {
								        var audio = new VkAudioAttachment();
								        audio.Id = s["audio"]["aid"].ToString();
								        audio.OwnerId = s["audio"]["owner_id"].ToString();
								        audio.Performer = s["audio"]["performer"].ToString();
								        audio.Title = s["audio"]["title"].ToString();
								        audio.Duration = Int32.Parse(s["audio"]["duration"].ToString());
								        attachment.AttachmentObject = audio;
							        }
							        break;
						        case VkAttachmentType.Link:
							        {
								        var link = new VkLinkAttachment();
								        link.Url = s["link"]["url"].ToString();
								        link.Title = s["link"]["title"].ToString();
								        link.Description = s["link"]["description"].ToString();

								        if (s["link"]["image_src"] != null)
								        {
									        link.PreviewUrl = s["link"]["image_src"].ToString();
								        }
								        attachment.AttachmentObject = link;
							        }
							        break;
					        }

					        entry.Attachments.Add(attachment);
				        }
			        }

			        news.Add(entry);
                }
			}

			return news;
		}
		#endregion

		#region Методы PROFILES
		/// <summary>
		/// Возвращает профиль пользователя
		/// </summary>
		public VkProfile GetUserProfile()
		{
			// Asks for the authenticated user's own id with the photo field and returns the first
			// profile, or null when the call fails or returns no profiles.
			var profiles = GetProfiles(new List<string> { AuthResult.UserId }, "photo", null);
			if (profiles != null && profiles.Count > 0)
			{
				return profiles[0];
			}
			return null;
		}

		/// <summary>
		/// Получение информации о пользователях
		/// </summary>
		/// <param name="userIds"></param>
		/// <param name="fields">Перечень полей, "photo" как пример</param>
		/// <param name="nameCase"></param>
		/// <returns>список VkProfile</returns>
		public List<VkProfile> GetProfiles(List<string> userIds, string fields, string nameCase = null)
		{
			var parameters = new Dictionary<string, string>();
			StringBuilder sb = new StringBuilder();

			// The ids are joined with commas and the trailing comma is cut off: ["1", "2"] builds
			// "1,2," and is sent as "1,2". An empty list sends no uids parameter at all.
			foreach (var uid in userIds)
			{
				sb.Append(uid);
				sb.Append(",");
			}

			if (sb.Length > 0)
			{
				parameters.Add("uids", sb.ToString().Substring(0, sb.Length - 1));
			}

			if (!String.IsNullOrEmpty(fields))
			{
				parameters.Add("fields", fields);
			}

			if (!String.IsNullOrEmpty(nameCase))
			{
				parameters.Add("name_case", nameCase);
			}

			// The failure paths match the other methods, except that an API error is also written
			// to the log here.
			var args = Invoke("getProfiles", parameters);
			if (args == null)
			{
				return null;
			}

			if (args.Error != null)
			{
				return null;
			}

			var answer = (JObject)args.Result;
			if (answer["error"] != null)
			{
				LastError = new VkError();
				LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
				LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                logger.Error("Get profiles error:" + LastError.ErrorCode + " " + LastError.ErrorMessage);
				return null;
			}

			var profiles = new List<VkProfile>();
			var objects = answer["response"].Children();

			// Only uid and both names are required; photo, photo_medium_rec, sex, online and
			// screen_name are read only when present, unlike the profile parsing in GetNews.
			foreach (var a in objects)
			{
				var profile = new VkProfile();
				profile.Uid = a["uid"].ToString();
				profile.FirstName = a["first_name"].ToString();
				profile.LastName = a["last_name"].ToString();

				if (a["photo"] != null)
					profile.PhotoUrl = a["photo"].ToString();
				// When present, photo_medium_rec overwrites PhotoUrl as well, as in GetNews.
				if (a["photo_medium_rec"] != null)
					profile.PhotoMediumUrl = profile.PhotoUrl = a["photo_medium_rec"].ToString();

				if (a["sex"] != null)
					profile.Sex = VkProfile.ParseSex(a["sex"].ToString());
				if (a["online"] != null)
					profile.IsOnline = VkProfile.ParseOnline(a["online"].ToString());

				if (a["screen_name"] != null)
				{
					profile.ScreenName = a["screen_name"].ToString();
				}
				profiles.Add(profile);
			}
			return profiles;
		}
		#endregion

		#region Методы MESSAGES

		/// <summary>
		/// Получение истории сообщений диалога с пользователем
		/// </summary>
		/// <param name="uid"></param>
		/// <param name="count"></param>
		/// <param name="offset"></param>
		/// <returns>список VkMessage</returns>
		public List<VkMessage> GetHistory(string uid, int count, int offset)
		{
			// uid is always added, while offset and count are sent only when positive, so 0 or a
			// negative value leaves the choice to the server.
			var parameters = new Dictionary<string, string>();
			parameters.Add("uid", uid);
			if (offset > 0)
			{
				parameters.Add("offset", offset.ToString());
			}
			if (count > 0)
			{
				parameters.Add("count", count.ToString());
			}

			var args = Invoke("messages.getHistory", parameters);
			if (args == null || args.Error != null)
			{
				return null;
			}

			var answer = (JObject)args.Result;
			if (answer["error"] != null)
			{
				LastError = new VkError();
				LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
				LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
				return null;
			}

			var messages = new List<VkMessage>();
			var objects = answer["response"].Children();

			foreach (var a in objects)
			{
				// Scalar elements of the response array are skipped, so only message objects
				// become VkMessage instances.
				if (a.HasValues)
				{
					var message = new VkMessage();
					message.Body = a["body"].ToString();
					message.Mid = a["mid"].ToString();
					message.FromId = a["from_id"].ToString();
					// The date is kept in the form DateTimeConverter returns, without the
					// ToLocalTime step used for news.
					message.Date = DateTimeConverter.FromUnixTime(a["date"].ToString());
					// read_state is cast to int, where 1 means read and any other number means
					// unread; a missing read_state makes the cast throw.
					message.IsRead = ((int)a["read_state"]) == 1;
					messages.Add(message);
				}
			}

			return messages;
		}

        /// <summary>
        /// Requests one message with the Unread filter and returns the first element of the
        /// response array as an int. For a response of [5, {...}] the result is 5. Failure and API
        /// error both return 0, the same as having no unread messages.
        /// </summary>
        public int GetUnreadMessagesCount()
        {
            var parameters = new Dictionary<string, string>();
            parameters.Add("count", "1");
            parameters.Add("filters", ((int)VkMessageFilter.Unread).ToString());

            var args = Invoke("messages.get", parameters);
            if (args == null || args.Error != null)
            {
                return 0;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return 0;
            }

            var count = 0;

            if (answer["response"].HasValues)
            {
                // Only the leading element is read, and the cast throws if it is not a number.
                count = (int)answer["response"][0];
            }

            return count;
        }

		/// <summary>
		/// Получение входящих или исходящих сообщений
		/// </summary>
		/// <returns>список VkMessage</returns>
        public List<VkMessage> GetMessages(bool outMessages, int count, int offset, VkMessageFilter filter, int previewLength)
        {
            var parameters = new Dictionary<string, string>();
            // out is always sent, as 1 for sent messages and 0 for received. The None filter is
            // left out and any other filter goes as its integer value. preview_length is always
            // sent, even when it is 0.
            parameters.Add("out", outMessages ? "1" : "0");
            if (offset > 0)
            {
                parameters.Add("offset", offset.ToString());
            }
            if (count > 0)
            {
                parameters.Add("count", count.ToString());
            }
            if (filter != VkMessageFilter.None)
            {
                parameters.Add("filters", ((int)filter).ToString());
            }
            parameters.Add("preview_length", previewLength.ToString());


            var args = Invoke("messages.get", parameters);
            if (args == null || args.Error != null)
            {
                return null;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

            var messages = new List<VkMessage>();
            var objects = answer["response"].Children();

            foreach (var a in objects)
            {
                if (a.HasValues)
                {
                    var message = new VkMessage();
                    message.Body = a["body"].ToString();
                    message.Mid = a["mid"].ToString();
                    message.FromId = a["from_id"].ToString();
                    message.Date = DateTimeConverter.FromUnixTime(a["date"].ToString());
                    message.IsRead = ((int)a["read_state"]) == 1;
                    messages.Add(message);
                }
            }

            return messages;
        }
		#endregion

		#region Методы AUDIO

        /// <summary>
        /// Поиск до 200 аудиозаписей с сортировкой по дате загрузки
        /// </summary>
        /// <param name="query">Текст поискового запроса</param>
        public List<VkAudio> SearchAudio(string query)
        {
            // The first three overloads pass autoCorrect true and the two taking forceMatch pass
            // false. All of them start at offset 0 and sort by date unless a sort type is given.
            return SearchAudio(query, true, VkAudioSortType.Date, false, VkConst.MaxAudio, 0);
        }

        public List<VkAudio> SearchAudio(string query, VkAudioSortType sortType)
        {
            return SearchAudio(query, true, sortType, false, VkConst.MaxAudio, 0);
        }

        public List<VkAudio> SearchAudio(string query, int count, VkAudioSortType sortType)
        {
            return SearchAudio(query, true, sortType, false, count, 0);
        }

        public List<VkAudio> SearchAudio(string query, int count, bool forceMatch)
        {
            return SearchAudio(query, autoCorrect: false, sortType: VkAudioSortType.Date, lyricsOnly: false, count: count, offset: 0, forceMatch: forceMatch);
        }

        public List<VkAudio> SearchAudio(string query, int count, int offset, bool forceMatch = false)
        {
            return SearchAudio(query, autoCorrect: false, sortType: VkAudioSortType.Date, lyricsOnly: false, count: count, offset: offset, forceMatch: forceMatch);
        }

        public List<VkAudio> SearchAudio(string query, bool autoCorrect, VkAudioSortType sortType, bool lyricsOnly, int count, int offset, bool forceMatch = false)
        {
            var parameters = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(query))
            {
                parameters.Add("q", query);
            }

            // autoCorrect is sent under the name auto_complete with value 1; false sends nothing.
            if (autoCorrect)
            {
                parameters.Add("auto_complete", "1");
            }

            // Date, Duration and Popularity map to "0", "1" and "2"; any other enum value sends no
            // sort parameter.
            switch(sortType)
            {
                case VkAudioSortType.Date:
                    parameters.Add("sort", "0");
                    break;
                case VkAudioSortType.Duration:
                    parameters.Add("sort", "1");
                    break;
                case VkAudioSortType.Popularity:
                    parameters.Add("sort", "2");
                    break;
            }

            if (lyricsOnly)
            {
                parameters.Add("lyrics", "1");
            }

            if (count > 0)
            {
                parameters.Add("count", count.ToString());
            }

            if (offset > 0)
            {
                parameters.Add("offset", offset.ToString());
            }

            var args = Invoke("audio.search", parameters);
            if (args == null)
            {
                return null;
            }

            if (args.Error != null)
            {
                return null;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

            var audios = new List<VkAudio>();


            // Elements with no child values are skipped, so only audio objects are parsed.
            foreach (var a in answer["response"].Children())
            {
                if (a.HasValues)
                {
                    var audio = new VkAudio();
                    audio.Aid = a["aid"].ToString();
                    audio.OwnerId = a["owner_id"].ToString();
                    // Artist and title are HTML-decoded and trimmed, so " Rock &amp; Roll "
                    // becomes "Rock & Roll".
                    audio.Artist = WebUtility.HtmlDecode(a["artist"].ToString()).Trim();
                    audio.Title = WebUtility.HtmlDecode(a["title"].ToString()).Trim();
                    audio.Duration = TimeSpan.FromSeconds(Int32.Parse(a["duration"].ToString()));

                    if (a["lyrics_id"] != null)
                    {
                        audio.LyricsId = a["lyrics_id"].ToString();
                    }

                    // Any "vkontakte.ru" in the URL is replaced by "vk.com". GetAudio does the
                    // same, while GetAudioById and GetAudioRecommendations keep the URL as
                    // returned.
                    audio.Url = a["url"].ToString().Replace("vkontakte.ru", "vk.com");
                    audios.Add(audio);
                }
            }

            if (forceMatch)
            {
                // With forceMatch, results whose title is longer than twice the query are dropped:
                // for the query "abc" (3 characters) any title over 6 characters is removed. The
                // check uses the decoded, trimmed title and dereferences query.
                audios.RemoveAll(x => x.Title.Length > query.Length * 2);
            }

            return audios;
        }

        /// <summary>
        /// Get all audio
        /// </summary>
        /// <param name="playingAid">aid of the audio to be highlighted</param>
        /// <returns></returns>
		public List<VkAudio> GetAudio(string playingAid) 
		{
            // Passing null for both user and group makes the main overload mark every result as
            // added by the user.
            return GetAudio(null, null, null, 0, 0, playingAid);
		}

        /// <summary>
        /// Get audios
        /// </summary>
        /// <param name="count">Amount of audios to take</param>
        /// <param name="playingAid">aid of the audio to be highlighted</param>
        /// <returns></returns>
		public List<VkAudio> GetAudio(int count, string playingAid)
		{
            return GetAudio(null, null, null, count, 0, playingAid);
		}

        /// <summary>
        /// Get audios (offsetted)
        /// </summary>
        /// <param name="count">Amount of audios to take</param>
        /// <param name="offset">Offset of audios to take</param>
        /// <param name="playingAid">aid of the audio to be highlighted</param>
        /// <returns></returns>
		public List<VkAudio> GetAudio(int count, int offset, string playingAid)
		{
            return GetAudio(null, null, null, count, offset, playingAid);
		}
    
        /// <summary>
        /// Get all audio of the user
        /// </summary>
        /// <param name="userId">Id of the user to get content of</param>
        /// <param name="playingAid">aid of the audio to be highlighted</param>
        /// <returns></returns>
		public List<VkAudio> GetAudio(string userId, string playingAid) 
		{
            return GetAudio(userId, null, null, 0, 0, playingAid);
		}

        /// <summary>
        /// Get audios of the user (offsetted)
        /// </summary>
        /// <param name="userId">Id of the user to get content of</param>
        /// <param name="count">Amount of audios to take</param>
        /// <param name="offset">Offset of audios to take</param>
        /// <param name="playingAid">aid of the audio to be highlighted</param>
        /// <returns></returns>
		public List<VkAudio> GetAudio(string userId, int count, int offset, string playingAid)
		{
            return GetAudio(userId, null, null, count, offset, playingAid);
		}

        /// <summary>
        /// Get audios of the user (offsetted)
        /// </summary>
        /// <param name="userId">Id of the user to get content of</param>
        /// <param name="groupId">Id of the group to get content of</param>
        /// <param name="count">Amount of audios to take</param>
        /// <param name="offset">Offset of audios to take</param>
        /// <param name="playingAid">aid of the audio to be highlighted</param>
        /// <returns></returns>
		public List<VkAudio> GetAudio(string userId, string groupId, string albumId, int count, int offset, string playingAid)
		{
			// Each owner filter is sent only when non-empty. The results are marked against
			// AuthResult.UserId and playingAid, so AuthResult has to be set here as well as in
			// Invoke.
			var parameters = new Dictionary<string, string>();
			if (!String.IsNullOrEmpty(userId))
			{
				parameters.Add("uid", userId);
			}
            
            if (!String.IsNullOrEmpty(groupId))
            {
                parameters.Add("gid", groupId);
            }

            if (!String.IsNullOrEmpty(albumId))
            {
                parameters.Add("album_id", albumId);
            }

            // Zero offset or count is left out, but negative values are sent as they are, because
            // this method tests for != 0 rather than > 0.
            if (offset != 0)
            {
                parameters.Add("offset", offset.ToString());
            }

            if (count != 0)
            {
                parameters.Add("count", count.ToString());
            }

			var args = Invoke("audio.get", parameters);
			if (args == null)
			{
				return null;
			}

			if (args.Error != null)
			{
				return null;
			}

			var answer = (JObject)args.Result;
			if (answer["error"] != null)
			{
				LastError = new VkError();
				LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
				LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
				return null;
			}

			var audios = new List<VkAudio>();

			// Unlike SearchAudio, this loop has no HasValues check, so every response element is
			// read as an audio object.
			foreach (var a in answer["response"].Children())
			{
				var audio = new VkAudio();
				audio.Aid = a["aid"].ToString();
				audio.OwnerId = a["owner_id"].ToString();
				audio.Artist = WebUtility.HtmlDecode(a["artist"].ToString()).Trim();
				audio.Title = WebUtility.HtmlDecode(a["title"].ToString()).Trim();
				audio.Duration = TimeSpan.FromSeconds(Int32.Parse(a["duration"].ToString()));
				audio.Url = a["url"].ToString().Replace("vkontakte.ru", "vk.com");
                
                if (a["lyrics_id"] != null)
                {
                    audio.LyricsId = a["lyrics_id"].ToString();
                }

                // IsAddedByUser is true when both userId and groupId are null, or when userId
                // equals the authenticated user's id.
                if (((userId == null && groupId == null)) || (userId == AuthResult.UserId))
                {
                    audio.IsAddedByUser = true;
                }

                // Marks the track whose aid equals playingAid; with a null or empty playingAid no
                // track is marked.
                if (!string.IsNullOrEmpty(playingAid) && audio.Aid == playingAid)
                {
                    audio.IsPlaying = true;
                }

				audios.Add(audio);
			}

			return audios;
		}

        /// <summary>
        /// Get audios by inner vk ids
        /// </summary>
        /// <param name="audios">Ids in the form owner_id:aid</param>
        /// <param name="isAddedByUser">Are audios added by user</param>
        /// <returns></returns>
        public List<VkAudio> GetAudioById(IList<string> audios, bool isAddedByUser = false)
        {
            var parameters = new Dictionary<string, string>();
            
            var sb = new StringBuilder();

            foreach (var audioId in audios)
            {
                // Each id is split on ':' with empty parts dropped: "5:77" becomes "5_77", any
                // third part is ignored, and an id with fewer than two parts is skipped.
                var idParts = audioId.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (idParts.Length >= 2)
                {
                    sb.Append(idParts[0]);
                    sb.Append("_");
                    sb.Append(idParts[1]);
                    sb.Append(",");
                }
            }

            // The trailing comma is removed. If no id was usable, the audios value is an empty
            // string and the request is still sent.
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }

            parameters.Add("audios", sb.ToString());

            var args = Invoke("audio.getById", parameters);
            if (args == null)
            {
                return null;
            }

            if (args.Error != null)
            {
                return null;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

            var result = new List<VkAudio>();

            foreach (var a in answer["response"].Children())
            {
                var audio = new VkAudio();
                audio.Aid = a["aid"].ToString();
                audio.OwnerId = a["owner_id"].ToString();
                audio.Artist = WebUtility.HtmlDecode(a["artist"].ToString()).Trim();
                audio.Title = WebUtility.HtmlDecode(a["title"].ToString()).Trim();
                audio.Duration = TimeSpan.FromSeconds(Int32.Parse(a["duration"].ToString()));
                audio.Url = a["url"].ToString();
                // IsAddedByUser is taken from the caller's argument, not from the response.
                audio.IsAddedByUser = isAddedByUser;

                if (a["lyrics_id"] != null)
                {
                    audio.LyricsId = a["lyrics_id"].ToString();
                }
                
                result.Add(audio);
            }

            return result;
        }

        /// <summary>
        /// Get recommended audios
        /// </summary>
        /// <param name="count">Amount of audios to take</param>
        /// <param name="offset">Offset of audios to take</param>
        /// <returns></returns>
        public List<VkAudio> GetAudioRecommendations(int count, int offset)
        {
            // Only offset and count are sent, each left out when zero, and the response elements
            // are parsed without a HasValues check.
            var parameters = new Dictionary<string, string>();
            if (offset != 0)
            {
                parameters.Add("offset", offset.ToString());
            }

            if (count != 0)
            {
                parameters.Add("count", count.ToString());
            }

            var args = Invoke("audio.getRecommendations", parameters);
            if (args == null)
            {
                return null;
            }

            if (args.Error != null)
            {
                return null;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

            var audios = new List<VkAudio>();

            foreach (var a in answer["response"].Children())
            {
                var audio = new VkAudio();
                audio.Aid = a["aid"].ToString();
                audio.OwnerId = a["owner_id"].ToString();
                audio.Artist = WebUtility.HtmlDecode(a["artist"].ToString()).Trim();
                audio.Title = WebUtility.HtmlDecode(a["title"].ToString()).Trim();
                audio.Duration = TimeSpan.FromSeconds(Int32.Parse(a["duration"].ToString()));
                audio.Url = a["url"].ToString();

                if (a["lyrics_id"] != null)
                {
                    audio.LyricsId = a["lyrics_id"].ToString();
                }

                audios.Add(audio);
            }

            return audios;
        }

        /// <summary>
        /// Edits audio
        /// </summary>
        /// <param name="aid">Audio id</param>
        /// <param name="oid">Owner id</param>
        /// <param name="artist">New artist name</param>
        /// <param name="title">New track title</param>
        /// <param name="text">New track lyrics</param>
        public void EditAudio(string aid, string oid, string artist, string title, string text)
        {
            // All five values and no_search "0" are always sent, so each value must be non-null
            // for Invoke's escaping. LastError is not reset on success and can still hold an error
            // from an earlier call.
            var parameters = new Dictionary<string, string>();
            parameters.Add("aid", aid);
            parameters.Add("oid", oid);
            parameters.Add("artist", artist);
            parameters.Add("title", title);
            parameters.Add("text", text);
            parameters.Add("no_search", "0");

            var args = Invoke("audio.edit", parameters);
            if (args == null)
            {
                return;
            }

            if (args.Error != null)
            {
                return;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return;
            }
        }

        /// <summary>
        /// Get albums
        /// </summary>
        /// <param name="userId">Id of user.</param>
        /// <param name="groupId">Id of group.</param>
        /// <param name="count">Amount of albums to take.</param>
        /// <param name="offset">Offset of albums to take.</param>
        /// <returns></returns>
        public List<VkAudioAlbum> GetAlbums(string userId, string groupId, int count, int offset)
        {
            var parameters = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(userId))
            {
                parameters.Add("uid", userId);
            }

            if (!String.IsNullOrEmpty(groupId))
            {
                parameters.Add("gid", groupId);
            }

            if (offset != 0)
            {
                parameters.Add("offset", offset.ToString());
            }

            // A count of 0 is sent as an explicit "100" rather than left out.
            if (count != 0)
            {
                parameters.Add("count", count.ToString());
            }
            else
            {
                parameters.Add("count", "100");
            }

            var args = Invoke("audio.getAlbums", parameters);
            if (args == null)
            {
                return null;
            }

            if (args.Error != null)
            {
                return null;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

            var albums = new List<VkAudioAlbum>();
            

            foreach (var a in answer["response"].Children())
            {
                // Scalar elements are skipped; each album needs owner_id, album_id and title, and
                // the title is HTML-decoded and trimmed.
                if (a.HasValues)
                {
                    var album = new VkAudioAlbum();
                    album.OwnerId = a["owner_id"].ToString();
                    album.AlbumId = a["album_id"].ToString();
                    album.Title = WebUtility.HtmlDecode(a["title"].ToString()).Trim();
                    albums.Add(album);
                }
            }

            return albums;
        }

        /// <summary>
        /// Gets audio lyrics by lyrics inner vk id.
        /// </summary>
        /// <param name="lyricsId">The lyrics id</param>
        /// <returns></returns>
        public string GetAudioLyrics(string lyricsId)
        {
            var parameters = new Dictionary<string, string>();
            // An empty id still sends the call, just without a lyrics_id parameter.
            if (!String.IsNullOrEmpty(lyricsId))
            {
                parameters.Add("lyrics_id", lyricsId);
            }

            var args = Invoke("audio.getLyrics", parameters);
            if (args == null)
            {
                return null;
            }

            if (args.Error != null)
            {
                return null;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

            // A response without text yields an empty string rather than null, so null from this
            // method means only that the call failed.
            var lyrics = string.Empty;
            if (answer["response"]["text"] != null)
            {
                lyrics = WebUtility.HtmlDecode(answer["response"]["text"].ToString());
            }

            return lyrics;
        }

        /// <summary>
        /// Adds album
        /// </summary>
        /// <param name="title">Album title</param>
        /// <returns></returns>
        public string AddAlbum(string title)
        {
            var parameters = new Dictionary<string, string>();

            // The title is always sent. On success the new album_id is read from the response
            // object as a string, and LastError is left as it was.
            parameters.Add("title", title);

            var args = Invoke("audio.addAlbum", parameters);
            if (args == null)
            {
                return null;
            }

            if (args.Error != null)
            {
                return null;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

            return answer["response"]["album_id"].ToString();
        }

        /// <summary>
        /// Adds audio
        /// </summary>
        /// <param name="aid">Id of audio recording to be added</param>
        /// <param name="oid">Id of the user or group-owner audio recording to be added</param>
        /// <returns></returns>
        public string AddAudio(string aid, string oid)
        {
            var parameters = new Dictionary<string, string>();
            
            parameters.Add("aid", aid);
            parameters.Add("oid", oid);

            var args = Invoke("audio.add", parameters);
            if (args == null)
            {
                return null;
            }

            if (args.Error != null)
            {
                return null;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return null;
            }

            // Success clears LastError, so after this call it is null unless the API returned an
            // error or the download failed.
            LastError = null;
            // The whole response value is returned as its JSON text.
            return answer["response"].ToString();
        }

        /// <summary>
        /// Deletes audio
        /// </summary>
        /// <param name="aid">Id of audio recording to be deleted.</param>
        /// <param name="oid">Id of the user or group-owner audio recording to be deleted.</param>
        public void DeleteAudio(string aid, string oid)
        {
            var parameters = new Dictionary<string, string>();
            
            // Both ids are always sent, and success clears LastError in the same way as AddAudio.
            parameters.Add("aid", aid);
            parameters.Add("oid", oid);

            var args = Invoke("audio.delete", parameters);
            if (args == null)
            {
                return;
            }

            if (args.Error != null)
            {
                return;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return;
            }

            LastError = null;
        }

        /// <summary>
        /// Moves audios to album
        /// </summary>
        /// <param name="aids">Comma-separated string consisting of audio owner_ids and audio ids. 
        /// Example: 1_111,1_112,2_333 denotes audios with id 111 and 112 from user 1 and audio with id 333 from user (or group) with id 2</param>
        /// <param name="albumId">ID of album to be moved</param>
        public void AudioMoveToAlbum(string aids, string albumId)
        {
            var parameters = new Dictionary<string, string>();

            // aids is passed on unchanged, and an empty albumId leaves out album_id.
            parameters.Add("aids", aids);

            if (!String.IsNullOrEmpty(albumId))
            {
                parameters.Add("album_id", albumId);
            }

            var args = Invoke("audio.moveToAlbum", parameters);
            if (args == null)
            {
                return;
            }

            if (args.Error != null)
            {
                return;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return;
            }

            LastError = null;
        }
        
        /// <summary>
        /// Edits album title
        /// </summary>
        /// <param name="title">New title</param>
        /// <param name="albumId">ID of album to be edited</param>
        public void AudioEditAlbumTitle(string title, string albumId)
        {
            var parameters = new Dictionary<string, string>();

            // Both values are always sent; LastError is cleared on success and set on an API
            // error.
            parameters.Add("title", title);
            parameters.Add("album_id", albumId);

            var args = Invoke("audio.editAlbum", parameters);
            if (args == null)
            {
                return;
            }

            if (args.Error != null)
            {
                return;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return;
            }

            LastError = null;
        }

        /// <summary>
        /// Deletes album
        /// </summary>
        /// <param name="albumId">Id of the album to be deleted.</param>
        public void AudioDeleteAlbum(string albumId)
        {
            var parameters = new Dictionary<string, string>();

            // The album id is always sent; the outcome is visible only through LastError.
            parameters.Add("album_id", albumId);

            var args = Invoke("audio.deleteAlbum", parameters);
            if (args == null)
            {
                return;
            }

            if (args.Error != null)
            {
                return;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return;
            }

            LastError = null;
        }
		#endregion

		#region Методы FRIENDS
		/// <summary>
		/// Получение списка UID пользователей которые входят в список друзей пользователя;
		/// </summary>
		/// <returns>список VkProfile</returns>
		public List<VkProfile> GetFriends()
		{
			// Each overload passes count and offset 0, which the main method leaves out.
			return GetFriends(null, null, null, 0, 0);
		}

		/// <summary>
		/// Получение списка UID пользователей которые входят в список друзей пользователя
		/// </summary>
		/// <param name="fields"></param>
		/// <returns>список VkProfile</returns>
		public List<VkProfile> GetFriends(string fields)
		{
			return GetFriends(null, fields, null, 0, 0);
		}

		/// <summary>
		/// Получение списка UID пользователей которые входят в список друзей пользователя
		/// </summary>
		/// <param name="fields"></param>
		/// <param name="nameCase"></param>
		/// <returns>список VkProfile</returns>
		public List<VkProfile> GetFriends(string fields, string nameCase)
		{
			return GetFriends(null, fields, nameCase, 0, 0);
		}

		/// <summary>
		/// Получение списка UID пользователей которые входят в список друзей пользователя
		/// </summary>
		/// <param name="uid"></param>
		/// <param name="fields"></param>
		/// <param name="nameCase"></param>
		/// <param name="count"></param>
		/// <param name="offset"></param>
		/// <returns>список VkProfile</returns>
		public List<VkProfile> GetFriends(string uid, string fields, string nameCase, int count, int offset)
		{
			// uid, fields and name_case are sent only when non-empty, and offset and count only
			// when positive.
			var parameters = new Dictionary<string, string>();
			if (!String.IsNullOrEmpty(uid))
			{
				parameters.Add("uid", uid);
			}
			if (!String.IsNullOrEmpty(fields))
			{
				parameters.Add("fields", fields);
			}
			if (!String.IsNullOrEmpty(nameCase))
			{
				parameters.Add("name_case", nameCase);
			}
			if (offset > 0)
			{
				parameters.Add("offset", offset.ToString());
			}
			if (count > 0)
			{
				parameters.Add("count", count.ToString());
			}

			var args = Invoke("friends.get", parameters);
			if (args == null)
			{
				return null;
			}

			if (args.Error != null)
			{
				return null;
			}

			var answer = (JObject)args.Result;
			if (answer["error"] != null)
			{
				LastError = new VkError();
				LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
				LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
				return null;
			}

			var profiles = new List<VkProfile>();
			var objects = answer["response"].Children();

			foreach (var a in objects)
			{
				var profile = new VkProfile();
			    // Without fields the response holds bare ids, so the profiles carry only Uid.
				profile.Uid = a.HasValues ? a["uid"].ToString() : a.ToString();
			    if (!string.IsNullOrEmpty(fields))
				{
					// With fields requested, first_name and last_name are required and
					// HTML-decoded here, while GetProfiles keeps them undecoded; photo and online
					// are optional.
					profile.FirstName = WebUtility.HtmlDecode(a["first_name"].ToString());
					profile.LastName = WebUtility.HtmlDecode(a["last_name"].ToString());

					if (a["photo"] != null)
						profile.PhotoUrl = a["photo"].ToString();

					if (a["online"] != null)
						profile.IsOnline = a["online"].ToString() == "1";
				}
			    profiles.Add(profile);
			}
			return profiles;
		}
		#endregion

		#region Методы WALL

		/// <summary>
		/// Post to wall with content
		/// </summary>
		/// <param name="uid">User ID, if null - current user</param>
		/// <param name="message">Content string</param>
		/// <param name="attachments">Attachements to message</param>
		public void WallPost(string uid, string message, List<VkAttachment> attachments)
		{
			// Cleared first, so after the call a non-null LastError comes from this post.
			LastError = null;
			var parameters = new Dictionary<string, string>();
			// An empty uid sends no owner_id, and an empty message sends no message parameter.
			if (!String.IsNullOrEmpty(uid))
			{
				parameters.Add("owner_id", uid);
			}
			if (!String.IsNullOrEmpty(message))
			{
				parameters.Add("message", message);
			}

			if (attachments != null && attachments.Count > 0)
			{
				var sb = new StringBuilder();
				foreach (var attachment in attachments)
				{
					// Each non-link attachment is written as its TypeToString text, the owner id,
					// "_" and the id, with the owner id read through a VkAudioAttachment cast.
					if (attachment.Type != VkAttachmentType.Link)
					{
						sb.Append(attachment.TypeToString());
						sb.Append(((VkAudioAttachment)attachment.AttachmentObject).OwnerId);
						sb.Append("_");
						sb.Append(attachment.AttachmentObject.Id);
						sb.Append(",");
					}
					else
					{
						// A link URL ends in a comma too, so an attachment that follows it stays
						// separate.
						sb.Append(((VkLinkAttachment)attachment.AttachmentObject).Url);
						sb.Append(",");
					}
				}
				// Each part ends in a comma, so the value ends with a trailing comma. For example,
				// one audio gives "audio5_77,".
				parameters.Add("attachments", sb.ToString());
			}

			var args = Invoke("wall.post", parameters);
			if (args == null)
			{
				return;
			}

			if (args.Error != null)
			{
				return;
			}

			var answer = (JObject)args.Result;
			if (answer["error"] != null)
			{
				LastError = new VkError();
				LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
				LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
				return;
			}
		}

		/// <summary>
		/// Returns a list of posts on user's or community's wall
		/// </summary>
		public List<VkWallPost> WallGet(string ownerId, int offset, int count, VkWallPostFilter filter, bool extended, bool isGroup)
		{
			var parameters = new Dictionary<string, string>();
			if (!String.IsNullOrEmpty(ownerId))
			{
                // Group ids are sent negative: ownerId "42" with isGroup true gives owner_id
                // "-42".
                if (isGroup)
				    parameters.Add("owner_id", "-" + ownerId);
                else
                    parameters.Add("owner_id", ownerId);
			}

			if (offset > 0)
			{
                parameters.Add("offset", offset.ToString());
			}

			if (count > 0)
			{
				parameters.Add("count", count.ToString());
			}

			// Only Others and Owner send a filter value; any other enum value sends none.
			switch(filter)
			{
				case VkWallPostFilter.Others:
					parameters.Add("filter", "others");
					break;
				case VkWallPostFilter.Owner:
					parameters.Add("filter", "owner");
					break;
			}

			// extended only adds the flag; the parsing below reads post fields and does not read
			// profile or group data.
			if (extended)
			{
				parameters.Add("extended", "1");
			}

			var args = Invoke("wall.get", parameters);
			if (args == null)
			{
				return null;
			}

			if (args.Error != null)
			{
				return null;
			}

			var answer = (JObject)args.Result;
			if (answer["error"] != null)
			{
				LastError = new VkError();
				LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
				LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
				return null;
			}

			var wallPosts = new List<VkWallPost>();

			foreach (var a in answer["response"].Children())
			{
				if (a.HasValues)
				{
					var wp = new VkWallPost();
					// id is required, while from_id, to_id and text are optional; to_id is stored
					// as OwnerId.
					wp.Id = a["id"].ToString();
					if (a["from_id"] != null)
					{
						wp.FromId = a["from_id"].ToString();
					}
					if (a["to_id"] != null)
					{
						wp.OwnerId = a["to_id"].ToString();
					}
					if (a["text"] != null)
					{
						wp.Text = a["text"].ToString();
					}
					if (a["attachments"] != null)
					{
						// Attachments are parsed as in GetNews: only audio and link entries get an
						// AttachmentObject.
						wp.Attachments = new List<VkAttachment>();

						foreach (var s in a["attachments"])
						{
							VkAttachment attachment = new VkAttachment();
							attachment.Type = VkAttachment.ParseType(s["type"].ToString());

							switch (attachment.Type)
							{
								case VkAttachmentType.Audio:
									{
										var audio = new VkAudioAttachment();
										audio.Id = s["audio"]["aid"].ToString();
										audio.OwnerId = s["audio"]["owner_id"].ToString();
										audio.Performer = s["audio"]["performer"].ToString();
										audio.Title = s["audio"]["title"].ToString();
										audio.Duration = Int32.Parse(s["audio"]["duration"].ToString());
										attachment.AttachmentObject = audio;
									}
									break;
								case VkAttachmentType.Link:
									{
										var link = new VkLinkAttachment();
										link.Url = s["link"]["url"].ToString();
										link.Title = s["link"]["title"].ToString();
										link.Description = s["link"]["description"].ToString();

										if (s["link"]["image_src"] != null)
										{
											link.PreviewUrl = s["link"]["image_src"].ToString();
										}
										attachment.AttachmentObject = link;
									}
									break;
							}

							wp.Attachments.Add(attachment);
						}
					}

					wallPosts.Add(wp);
				}
			}

			return wallPosts;
		}

		#endregion

		#region Методы GROUPS

		/// <summary>
		/// Возвращает список сообществ пользователя
		/// </summary>
		public List<VkGroup> GetGroups(string uid, int extended)
		{
			var parameters = new Dictionary<string, string>();
			if (!String.IsNullOrEmpty(uid))
			{
				parameters.Add("uid", uid);
			}
			// Any extended value above zero sends extended=1; zero or a negative value sends
			// nothing.
			if (extended > 0)
			{
				parameters.Add("extended", "1");
			}

			var args = Invoke("groups.get", parameters);
			if (args == null)
			{
				return null;
			}

			if (args.Error != null)
			{
				return null;
			}

			var answer = (JObject)args.Result;
			if (answer["error"] != null)
			{
				LastError = new VkError();
				LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
				LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
				return null;
			}

			var groups = new List<VkGroup>();
			var objects = answer["response"].Children();

			foreach (var a in objects)
			{
				// Scalar elements are skipped; each group needs gid and name, the name is
				// HTML-decoded, and photo is optional.
				if (a.HasValues)
				{
					var group = new VkGroup();
					group.Gid = a["gid"].ToString();
					group.Name = WebUtility.HtmlDecode(a["name"].ToString());
					if (a["photo"] != null)
						group.PhotoUrl = a["photo"].ToString();
					groups.Add(group);
				}
			}

			return groups;
		}

		#endregion

		#region Status

        /// <summary>
        /// Set status message
        /// </summary>
        /// <param name="text">Message</param>
        /// <param name="audio">Audio attached</param>
        public void StatusSet(string text, VkAudio audio)
		{
			var parameters = new Dictionary<string, string>();

		    // An audio takes precedence, so the text is not sent in the first request. The audio
		    // is written as owner_aid: owner "5" and aid "77" give "5_77". With no audio and an
		    // empty text, the request carries no parameters.
		    if (audio != null)
		    {
                parameters.Add("audio", audio.OwnerId + "_" + audio.Aid);
                    
            }
            else if (!String.IsNullOrEmpty(text))
            {
                parameters.Add("text", text);
            }

			// Cleared before the request, so the 221 check below sees only an error from this
			// call's first request.
			LastError = null;

            var args = Invoke("status.set", parameters);
            if (args == null)
            {
                return;
            }

            if (args.Error != null)
            {
                return;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                logger.Error("Status set error:" + LastError.ErrorCode + " " + LastError.ErrorMessage);
            }

			// When status.set returns code 221 and there is a text, the parameters are cleared and
			// rebuilt with the plain text only, and the call runs once more. The outcome of this
			// second call is not checked and does not update LastError.
			if(LastError != null && LastError.ErrorCode == 221 && text != null)
			{
				parameters.Clear();
                parameters.Add("text", text);
				Invoke("status.set", parameters);
			}
		}

        /// <summary>
        /// Calls pages.get
        /// </summary>
        public void PagesGet()
        {
            // Sends pages.get with no parameters and discards the response. LastError is cleared
            // on success, set on an API error and left as it was when the download fails.
            var parameters = new Dictionary<string, string>();

            var args = Invoke("pages.get", parameters);
            if (args == null || args.Error != null)
            {
                return;
            }

            var answer = (JObject)args.Result;
            if (answer["error"] != null)
            {
                LastError = new VkError();
                LastError.ErrorCode = int.Parse(answer["error"]["error_code"].ToString());
                LastError.ErrorMessage = answer["error"]["error_msg"].ToString();
                return;
            }

            LastError = null;
        }
        #endregion

        #endregion
    }
}

/*
 * Wraps the waste-register REST API. Every call builds a fresh RestSharp client from ApiAdress,
 * sends JSON and turns the HTTP status into a StatusMsgResult, a NewKpoResult or a typed output
 * object instead of letting errors escape. Public entry points first settle a place-of-business id
 * (eupId): from an EUPID: marker, from an address match in GetEup, or from
 * MiejsceDzialalnosciClass. They then get a bearer token from AccessToken, which caches it in a
 * file beside the executable, keyed by that eupId. Private helpers such as GetPodmiot, GetEupById,
 * GetWasteCode and GetWasteProcess turn search values and codes into server ids, and KPO chains
 * them before calling SendKPO or UpdateKPO. Card deletion in KEODelete first removes every entry
 * of each KeoKind, paging through search results, and deletes the card only if the server then
 * reports it deletable.
 */
using BDOLib;
using BDOLib.InputTypes;
using BDOLib.Lib;
using BDOLib.OutputTypes;
using BDOLib.RestTypes;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;

namespace BDOService
{
    /// <summary>
    /// Declares no fields. Each method reads its settings from AppConfig.Instance and its cached
    /// tokens from files, so calls share state only through AppConfig and those token files.
    /// </summary>
    class BdoApiClient
    {
        /// <summary>
        /// Chooses the test or production base path from AppConfig on every call, so a change of
        /// the test flag applies from the next request. The endpoint path is appended as given and
        /// no slash is added or removed, so the base path and each endpoint string together decide
        /// the separator.
        /// </summary>
        string ApiAdress(string funcUrl)
        {
            if (!AppConfig.Instance.getTestApi())
                return string.Format(AppConfig.Instance.getApiPath() + "{0}", funcUrl);
            else
                return string.Format(AppConfig.Instance.getTestApiPath() + "{0}", funcUrl);
        }

        /// <summary>
        /// Returns a bearer token for one eupId: in msg with status true, or else the HTTP status
        /// and body, or the exception text, with status false. A cached token is reused from the
        /// file eupId.actoken next to the entry assembly; otherwise a new one is requested and the
        /// file is rewritten. Every authenticated public method here calls this first and passes
        /// msg on as the token.
        /// </summary>
        StatusMsgResult AccessToken(string eupId, string clientID, string clientSecret)
        {
            StatusMsgResult result = new StatusMsgResult();
            // The cache file is named after the eupId with the .actoken extension. Each place of
            // business therefore has its own token, and two calls that use the same eupId read and
            // write one shared file.
            string path = string.Format(@"{0}\{1}.actoken", Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), eupId);
            if (File.Exists(path))
            {
                string[] tokenFile = File.ReadAllLines(path);
                if (tokenFile.Length > 1)
                {
                    // The token is reused only while its stored expiry is at least 23 hours ahead,
                    // which is roughly the first hour after it was saved. Example: a token saved
                    // at 10:00 has expiry 10:00 the next day. At 10:30 the bound is 09:30 the next
                    // day, so it is reused; at 11:30 the bound is 10:30 the next day, past the
                    // expiry, so a new one is requested. Parse reads with the current culture, the
                    // same one ToString wrote with.
                    if (DateTime.Parse(tokenFile[0]) >= DateTime.Now.AddHours(23))
                    {
                        result.status = true;
                        result.msg = tokenFile[1];
                    }
                }
            }

            // Reached unless the cache branch above set status to true: no file, a short file or a
            // stored expiry too close to now.
            if (!result.status)
            {
                var client = new RestClient(ApiAdress("WasteRegister/v1/Auth/generateEupAccessToken"));
                var request = new RestRequest();
                request.Method = Method.POST;
                request.AddHeader("Accept", "*/*");
                request.AddHeader("Content-Type", "application/json");
                request.Parameters.Clear();
                // The body sends the eupId with the client credentials, and the cache file written
                // below is keyed by the same eupId.
                request.AddJsonBody(new { eupId = eupId, client_id = clientID, client_secret = clientSecret });
                try
                {
                    // RestSharp's Execute reports transport failures in the response instead of
                    // throwing. A connection failure therefore lands in the non-200 branch with a
                    // status code of 0, and the catch handles only exceptions thrown by the
                    // parsing or file steps.
                    IRestResponse response = client.Execute(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        AcTokenResponse acTokenResponse = JsonConvert.DeserializeObject<AcTokenResponse>(response.Content);
                        result.status = true;
                        result.msg = acTokenResponse.AccessToken;
                        // The expiry is stored as now plus 24 hours. Together with the 23-hour
                        // check above, a saved token is therefore reused for about one hour.
                        List<String> tokenFile = new List<string> { (DateTime.Now.AddHours(24)).ToString(), acTokenResponse.AccessToken };
                        // The old file is removed before the new lines are written. An IO
                        // exception here falls into the catch and turns the status, already set to
                        // true, back to false, even though a token was received.
                        File.Delete(path);
                        File.WriteAllLines(path, tokenFile);
                    }
                    else

                    {
                        // A non-200 answer keeps the status code and the raw body in msg, so
                        // callers can pass the server's explanation on unchanged.
                        result.status = false;
                        result.msg = string.Format("[AccessToken][{0}]{1}", response.StatusCode, response.Content);
                    }
                }
                catch (Exception ex)
                {
                    result.status = false;
                    result.msg = "[AccessToken]" + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the eupId for an address by listing the client's places of business and comparing
        /// each of the seven address fields case-insensitively. It returns the first full match.
        /// When nothing matches but the list is not empty, it falls back to the first item's eupId,
        /// so an address that matches nothing still yields an id. An empty list gives status false
        /// with no message set by this method.
        /// </summary>
        StatusMsgResult GetEup(string clientId, string clientSecret, string province, string district, string commune, string locality, string street, string buildingNumber, string localNumber)
        {
            StatusMsgResult result = new StatusMsgResult();
            // Same endpoint and body as GetEupList. The client credentials travel in the body and
            // no Authorization header is set, so this can run before any token exists; KPO and
            // KPODelete rely on that to find the eupId the token is requested for.
            var client = new RestClient(ApiAdress("WasteRegister/v1/Auth/getEupList"));
            RestRequest request = new RestRequest();
            request.Method = Method.POST;
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            // Only page 0 with 100 items is requested. A place of business beyond the first 100 in
            // ascending order is never compared.
            request.AddJsonBody(new
            {
                paginationParameters = new
                {
                    order = new { isAscending = true },
                    page = new
                    {
                        index = 0,
                        size = 100
                    }
                },
                client_id = clientId,
                client_secret = clientSecret
            }
            );
            try
            {
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    EupResponse eupResp = JsonConvert.DeserializeObject<EupResponse>(response.Content);
                    for (int i = 0; i < eupResp.items.Count; i++)
                    {
                        EupItem item = eupResp.items[i];

                        // An item with any null field is skipped, while a null argument makes
                        // ToUpper throw, which the catch reports as a GetEup error. Example:
                        // street 'Polna' matches an item holding 'POLNA', but an item whose
                        // localNumber is null never matches, even when the argument is empty.
                        if (item.province != null && item.province.ToUpper().Equals(province.ToUpper()) && item.district != null && item.district.ToUpper().Equals(district.ToUpper()) && item.commune != null && item.commune.ToUpper().Equals(commune.ToUpper()) && item.locality != null && item.locality.ToUpper().Equals(locality.ToUpper()) && item.street != null && item.street.ToUpper().Equals(street.ToUpper()) && item.buildingNumber != null && item.buildingNumber.ToUpper().Equals(buildingNumber.ToUpper()) && item.localNumber != null && item.localNumber.ToUpper().Equals(localNumber.ToUpper()))
                        {
                            result.msg = item.eupId;
                            result.status = true;
                            // The first full match wins, and later items with the same address are
                            // not looked at.
                            return result;
                        }
                    }
                    // Fallback: an address that matches nothing still returns the first listed
                    // eupId with status true.
                    if (eupResp.items.Count > 0)
                    {
                        result.msg = eupResp.items[0].eupId;
                        result.status = true;
                        return result;
                    }
                }
                else
                {
                    result.status = false;
                    result.msg = string.Format("[GET EUP ID][{0}]{1}", response.StatusCode, response.Content);
                }
            }
            catch (Exception ex)
            {
                result.status = false;
                result.msg = string.Format("[GetEup] Msg: {0}", ex.Message);
            }
            // Reached after an empty list, a non-200 answer or an exception. Status is forced to
            // false, and msg keeps whatever the branch above stored, or nothing for an empty list.
            result.status = false;
            return result;
        }

        /// <summary>
        /// Returns the whole waste-code catalogue visible to the place of business, or an empty
        /// list on any failure. A failed login and an exception are written to Logger, but a
        /// non-200 answer returns an empty list without a log entry, so callers cannot tell a
        /// failure from an empty catalogue.
        /// </summary>
        public List<WasteCodeListElement> GetWasteCodeList(MiejsceDzialalnosciClass mDzial, string clientId, string clientSecret)
        {
            // The token is requested for the caller's place of business, mDzial.EupId. Here mDzial
            // is used without a null check, unlike the KEO methods further down.
            StatusMsgResult authToken = AccessToken(mDzial.EupId, clientId, clientSecret);
            if (authToken.status)
            {
                var client = new RestClient(ApiAdress("WasteRegister/v1/WasteCode"));
                RestRequest request = new RestRequest();

                request.Method = Method.GET;
                request.AddHeader("Accept", "*/*");
                request.AddHeader("Content-Type", "application/json");
                request.Parameters.Clear();
                // The bearer token goes onto the client as a default header, not onto the request.
                // Each method builds its own client, so the header is sent only with this one
                // call.
                client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", authToken.msg));
                try
                {
                    IRestResponse response = client.Execute(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                        return JsonConvert.DeserializeObject<List<WasteCodeListElement>>(response.Content);
                    else
                        return new List<WasteCodeListElement>();
                }
                catch (Exception ex)
                {
                    Logger.Log("[GetWasteCodeList] " + ex.Message);
                    return new List<WasteCodeListElement>();
                }
            }
            else
            {
                Logger.Log("[GetWasteCodeList] Nie udało się zalogować!");
                return new List<WasteCodeListElement>();
            }
        }

        /// <summary>
        /// Lists the places of business registered for a given company id. message is filled only
        /// when an exception occurs; a failed token or a non-200 answer returns an empty list and
        /// leaves message empty.
        /// </summary>
        public List<UpsByCompanyIdResponse> GetEupListByCompanyId(string clientId, string clientSecret, string eupId, string companyId,out string message)
        {
            message = "";
            var result = new List<UpsByCompanyIdResponse>();

            var authToken = AccessToken(eupId, clientId, clientSecret);
            if (authToken.status)
            {
                var client = new RestClient(ApiAdress("WasteRegister/v1/Search/geteupsbycompanyid"));
                var request = new RestRequest();
                request.Method = Method.GET;
                request.AddHeader("Accept", "*/*");
                request.AddHeader("Content-Type", "application/json");
                request.Parameters.Clear();
                // The company id is sent as the companyID parameter, which RestSharp places in the
                // query string of a GET request.
                request.AddParameter("companyID", companyId);

                client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", authToken.msg));
                try
                {
                    var response = client.Execute(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var upsList = JsonConvert.DeserializeObject<List<UpsByCompanyIdResponse>>(response.Content);
                        // A body that deserializes to null, or to an empty list, adds nothing, so
                        // the returned list is never null.
                        if (upsList != null && upsList.Count > 0)
                        {
                            result.AddRange(upsList);
                        }
                    }
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the same request as GetEup but returns the first page of up to 100 items
        /// unfiltered. A non-200 answer copies the body into message; an exception is only logged,
        /// which leaves message empty and returns an empty list.
        /// </summary>
        public List<EupItem> GetEupList(string clientId, string clientSecret, out string message)
        {
            message = string.Empty;
            var client = new RestClient(ApiAdress("WasteRegister/v1/Auth/getEupList"));
            RestRequest request = new RestRequest();
            request.Method = Method.POST;
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            request.AddJsonBody(new
            {
                paginationParameters = new
                {
                    order = new { isAscending = true },
                    page = new
                    {
                        index = 0,
                        size = 100
                    }
                },
                client_id = clientId,
                client_secret = clientSecret
            }
            );
            try
            {
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    EupResponse eupResp = JsonConvert.DeserializeObject<EupResponse>(response.Content);
                    return eupResp.items;
                }
                else
                {
                    message = response.Content;
                    return new List<EupItem>();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[GetEupList] " + ex.Message);
                return new List<EupItem>();
            }
        }

        /// <summary>
        /// Resolves a search value to a company id through the company search endpoint, using a
        /// token the caller already holds. The search may return several companies. Only one whose
        /// nip equals searchParam case-insensitively counts, and its companyId goes into msg. No
        /// exact match, an empty list or an error gives status false with a message.
        /// </summary>
        StatusMsgResult GetPodmiot(string token, string searchParam)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("WasteRegister/v1/Search/searchcompany"));
            RestRequest request = new RestRequest();
            request.Method = Method.GET;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            // The search value is sent as the query parameter. The same value is compared against
            // nip below, so the search may be broad while the match has to be exact.
            request.AddParameter("query", searchParam);
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            try
            {
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    List<PodmiotGetResponse> items = JsonConvert.DeserializeObject<List<PodmiotGetResponse>>(response.Content);
                    // Status first records whether anything came back. Inside, it is reset to
                    // false and set true again only by an exact nip match, so a non-empty list of
                    // near matches still fails. Example: a search for '123' that returns nips
                    // '1234' and '123' picks the second; a search that returns only '1234' gives
                    // status false.
                    result.status = items.Count > 0;
                    if (result.status)
                    {
                        if (items.Count > 0)
                        {
                            result.status = false;
                            for (int i = 0; i < items.Count; i++)
                            {
                                if (items[i].nip != null && items[i].nip.ToUpper().Equals(searchParam.ToUpper()))
                                {
                                    result.status = true;
                                    result.msg = items[i].companyId;
                                    // The first exact match wins, and later duplicates with the
                                    // same nip are ignored.
                                    break;
                                }
                            }
                            if (!result.status)
                                result.msg = string.Format("Nie znaleziono podmiotu {0}", searchParam);
                        }
                        else
                        {
                            result.status = false;
                            result.msg = string.Format("Nie znaleziono podmiotu {0}", searchParam);
                        }
                    }
                    else
                    {
                        result.msg = string.Format("Nie znaleziono podmiotu {0}", searchParam);
                    }
                }
                else
                {
                    result.status = false;
                    result.msg = string.Format("[GetPodmiot][{0}]{1}", response.StatusCode, response.Content);
                }
            }
            catch (Exception ex)
            {
                result.status = false;
                result.msg = string.Format("[GetPodmiot] SearchParam: {0} Msg: {1}", searchParam, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Runs the same company search for callers that want the records rather than one id. With
        /// searchAll the whole answer goes out in podmioty; otherwise only items whose nip equals
        /// searchParam exactly, case-sensitively, are kept. podmioty stays null after a failed
        /// authorisation, a non-200 answer, or an exception thrown before the list is created. This
        /// method assigns result.status only on failure paths, so callers read podmioty and msg.
        /// </summary>
        public StatusMsgResult FindPodmiot(string clientId, string clientSecret, string eupId, string searchParam, bool searchAll, out List<PodmiotGetResponse> podmioty)
        {
            string token = string.Empty;
            StatusMsgResult result = new StatusMsgResult();
            StatusMsgResult gettoken = AccessToken(eupId, clientId, clientSecret);
            if (gettoken.status)
            {
                token = gettoken.msg;
            }
            // Set to null before the request, so every path that does not reach a 200 answer
            // returns null rather than an empty list.
            podmioty = null;
            if (token != string.Empty)
            {
                var client = new RestClient(ApiAdress("WasteRegister/v1/Search/searchcompany"));
                RestRequest request = new RestRequest();
                request.Method = Method.GET;
                request.AddHeader("Accept", "*/*");
                request.AddHeader("Content-Type", "application/json");
                request.Parameters.Clear();
                request.AddParameter("query", searchParam);
                client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
                try
                {
                    IRestResponse response = client.Execute(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        podmioty = new List<PodmiotGetResponse>();
                        List<PodmiotGetResponse> items = JsonConvert.DeserializeObject<List<PodmiotGetResponse>>(response.Content);

                        // If the body deserializes to null, filtered mode returns an empty list,
                        // while searchAll mode returns that null.
                        if (!searchAll && items != null)
                        {
                            for (int i = 0; i < items.Count; i++)
                            {
                                // An item with a null nip throws here. The catch reports it with
                                // the search value, and podmioty keeps the matches added so far.
                                if (items[i].nip.Equals(searchParam))
                                {
                                    podmioty.Add(items[i]);
                                }
                            }
                        }
                        if (searchAll)
                        {
                            podmioty = items;
                        }
                    }
                    else
                    {
                        result.status = false;
                        result.msg = string.Format("[FindPodmiot][{0}]{1}", response.StatusCode, response.Content);
                    }
                }
                catch (Exception ex)
                {
                    result.status = false;
                    result.msg = string.Format("[FindPodmiot] SearchParam: {0} Msg: {1}", searchParam, ex.Message);
                }
            }
            else
            {
                result.status = false;
                result.msg = "Błąd autoryzacji";
            }
            return result;
        }

        StatusMsgResult GetEupById(string token, string companyId)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("WasteRegister/v1/Search/geteupsbycompanyid"));
            RestRequest request = new RestRequest();
            request.Method = Method.GET;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            request.AddParameter("companyID", companyId);
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            try
            {
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var items = JsonConvert.DeserializeObject<List<UpsByCompanyIdResponse>>(response.Content);
                    result.status = items.Count > 0;
                    if (!result.status)
                        result.msg = string.Format("Nieznaleziono miejsca działalnosći {0}", companyId);
                    else
                        result.msg = items[0].eupId;
                }
                else
                {
                    result.status = false;
                    result.msg = string.Format("[GetEupById][{0}]{1}", response.StatusCode, response.Content);
                }
            }
            catch (Exception)
            {
                result.status = false;
                result.msg = string.Format("[GetEupById] companyId {0}", companyId);
            }
            return result;
        }

        /// <summary>
        /// Downloads the whole waste-code catalogue and looks up one code. The matching wasteCodeId
        /// goes into value, not msg, and KPO copies that value into the card. The loop does not
        /// stop at a match, so if several entries match, the last one wins.
        /// </summary>
        StatusMsgResult GetWasteCode(string token, string code)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("WasteRegister/v1/WasteCode"));
            RestRequest request = new RestRequest();
            request.Method = Method.GET;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            try
            {
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The catalogue is fetched on every call. KPO calls this once per card, so
                    // each card costs one full catalogue download.
                    var items = JsonConvert.DeserializeObject<List<WasteCodeResult>>(response.Content);
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (items[i].code.ToUpper().Equals(code))
                        {
                            result.status = true;
                            result.value = items[i].wasteCodeId;
                        }
                    }
                    // The not-found message is set only when no entry matched. A match leaves msg
                    // unset.
                    if (!result.status)
                        result.msg = string.Format("Nieznany kod odpadu {0}", code);
                }
                else
                {
                    result.status = false;
                    result.msg = string.Format("[GetWasteCode][{0}]{1}", response.StatusCode, response.Content);
                }
            }
            catch (Exception)
            {
                result.status = false;
                result.msg = string.Format("[GetWasteCode] code: {0}", code);
            }
            return result;
        }

        /// <summary>
        /// Same pattern for waste processes: downloads the list and returns, in value, the
        /// wasteProcessId of the first entry whose codeName equals wasteProcessCode
        /// case-insensitively. Unlike GetWasteCode, it returns at the first match.
        /// </summary>
        StatusMsgResult GetWasteProcess(string token, string wasteProcessCode)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("WasteRegister/v1/WasteProcess"));
            RestRequest request = new RestRequest();
            request.Method = Method.GET;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            try
            {
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var items = JsonConvert.DeserializeObject<List<WasteProcessResponse>>(response.Content);
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (items[i].codeName.ToUpper().Equals(wasteProcessCode.ToUpper()))
                        {
                            result.status = true;
                            result.value = items[i].wasteProcessId;
                            // The early return leaves msg unset; KPO reads value on success and
                            // msg only on failure.
                            return result;
                        }
                    }
                    if (!result.status)
                        result.msg = string.Format("Nieznany proces {0}", wasteProcessCode);
                }
                else
                {
                    result.status = false;
                    result.msg = string.Format("[GetWasteProcess][{0}]{1}", response.StatusCode, response.Content);
                }
            }
            catch (Exception)
            {
                result.status = false;
                result.msg = string.Format("[GetWasteProcess] processCode: {0}", wasteProcessCode);
            }
            return result;
        }

        /// <summary>
        /// Posts a new planned transfer card. Only 201 Created counts as success, and msg then
        /// holds the raw response body, which KPO hands to its caller unparsed. Any other status
        /// gives a message prefixed with the method name, the code and the body.
        /// </summary>
        StatusMsgResult SendKPO(string token, KPORequest kpoRequest)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("WasteRegister/WasteTransferCard/v1/Kpo/create/plannedcard"));
            RestRequest request = new RestRequest();
            request.Method = Method.POST;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            request.AddJsonBody(kpoRequest);

            try
            {
                IRestResponse response = client.Execute(request);
                // 201 is the only success code here; a 200 answer counts as failure and is
                // reported with its body.
                result.status = response.StatusCode == HttpStatusCode.Created;
                result.msg = response.Content;
                if (!result.status)
                    result.msg = string.Format("[SendKPO][{0}]{1}", response.StatusCode, response.Content);
            }
            catch (Exception ex)
            {
                result.status = false;
                result.msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Creates a record card. As in SendKPO, only 201 counts as success, and msg carries the
        /// raw body, which KEO parses as KEOCreateOutput.
        /// </summary>
        StatusMsgResult NewKeo(string token, KEOCreateInput keoRequest)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("/WasteRegister/WasteRecordCard/v1/Keo/create"));
            RestRequest request = new RestRequest();
            request.Method = Method.POST;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            request.AddJsonBody(keoRequest);

            try
            {
                IRestResponse response = client.Execute(request);
                result.status = response.StatusCode == HttpStatusCode.Created;
                result.msg = response.Content;
                if (!result.status)
                    result.msg = string.Format("[SendKEO][{0}]{1}", response.StatusCode, response.Content);
            }
            catch (Exception ex)
            {
                result.status = false;
                result.msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Updates a planned transfer card with PUT. Here 200 OK is the only success code, unlike
        /// the 201 expected when a card is created.
        /// </summary>
        StatusMsgResult UpdateKPO(string token, KPOUpdateRequest kpoRequest)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("WasteRegister/WasteTransferCard/v1/Kpo/update/plannedcard"));
            RestRequest request = new RestRequest();
            request.Method = Method.PUT;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            request.AddJsonBody(kpoRequest);
            try
            {
                IRestResponse response = client.Execute(request);
                result.status = response.StatusCode == HttpStatusCode.OK;
                result.msg = response.Content;
                if (!result.status)
                    result.msg = string.Format("[UpdateKPO][{0}]{1}", response.StatusCode, response.Content);
            }
            catch (Exception ex)
            {
                result.status = false;
                result.msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// PUT counterpart for record cards, with success on 200 OK. KEOEdit uses only the status
        /// and the error text, never the body.
        /// </summary>
        StatusMsgResult UpdateKEO(string token, KEOUpdateRequest keoRequest)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("/WasteRegister/WasteRecordCard/v1/Keo/update"));
            RestRequest request = new RestRequest();
            request.Method = Method.PUT;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            request.AddJsonBody(keoRequest);
            try
            {
                IRestResponse response = client.Execute(request);
                result.status = response.StatusCode == HttpStatusCode.OK;
                result.msg = response.Content;
                if (!result.status)
                    result.msg = string.Format("[UpdateKEO][{0}]{1}", response.StatusCode, response.Content);
            }
            catch (Exception ex)
            {
                result.status = false;
                result.msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Searches record cards with a POST body. On 200, msg holds the raw JSON that KEOVerify
        /// parses as KEOSearchResponse.
        /// </summary>
        StatusMsgResult KEOSearch(string token, KEOSearchRequest keoRequest)
        {
            StatusMsgResult result = new StatusMsgResult();
            var client = new RestClient(ApiAdress("/WasteRegister/WasteRecordCard/v1/Keo/search"));
            RestRequest request = new RestRequest();
            request.Method = Method.POST;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));
            request.AddJsonBody(keoRequest);
            try
            {
                IRestResponse response = client.Execute(request);
                result.status = response.StatusCode == HttpStatusCode.OK;
                result.msg = response.Content;
                if (!result.status)
                    result.msg = string.Format("[KEOSearch][{0}]{1}", response.StatusCode, response.Content);
            }
            catch (Exception ex)
            {
                result.status = false;
                result.msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Deletes a planned transfer card by kpoId. The eupId comes from the province field when
        /// it carries an EUPID: marker, otherwise from the address lookup in GetEup, and the token
        /// is then obtained for that eupId. Success is 204 No Content. The response body, empty for
        /// a 204, is always added to msg first, and a failure adds a second, prefixed line.
        /// </summary>
        public NewKpoResult KPODelete(NewKpoInputData inputData)
        {
            NewKpoResult result = new NewKpoResult();
            StatusMsgResult wpr = null;
            // Example: province 'EUPID: abc ' yields eupId 'abc'. Province 'EUPID:' yields an
            // empty id and status false, so no token is requested and the empty id becomes the
            // message.
            if (inputData.province.Contains("EUPID:"))
            {
                wpr = new StatusMsgResult();
                wpr.msg = inputData.province.Replace("EUPID:", "").Trim();
                wpr.status = !wpr.msg.Trim().Equals(string.Empty);
            }
            else
                wpr = GetEup(inputData.clientId, inputData.clientSecret, inputData.province, inputData.district, inputData.commune, inputData.locality, inputData.street, inputData.buildingNumber, inputData.localNumber);
            // wpr carries the eupId in msg on success and the failure text otherwise; the else
            // branch below passes that text on.
            if (wpr.status)
            {
                StatusMsgResult token = AccessToken(wpr.msg, inputData.clientId, inputData.clientSecret);
                if (token.status)
                {
                    var client = new RestClient(ApiAdress("WasteRegister/WasteTransferCard/v1/Kpo/delete"));
                    RestRequest request = new RestRequest();
                    request.Method = Method.DELETE;
                    request.AddHeader("Accept", "*/*");
                    request.AddHeader("Content-Type", "application/json");
                    request.Parameters.Clear();
                    client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token.msg));
                    // The card to delete is named only by kpoId, sent in the JSON body of the
                    // DELETE request.
                    request.AddJsonBody(new KPODeleteRequest() { kpoId = inputData.kpoId });
                    try
                    {
                        IRestResponse response = client.Execute(request);
                        result.status = response.StatusCode == HttpStatusCode.NoContent;
                        result.msg.Add(response.Content);
                        if (!result.status)
                        {
                            result.msg.Add(string.Format("[KPODelete][{0}]{1}", response.StatusCode, response.Content));
                        }
                    }
                    catch (Exception ex)
                    {
                        result.status = false;
                        result.msg.Add(ex.Message);
                    }
                }
                else
                {
                    result.status = false;
                    result.msg.Add(token.msg);
                }
            }
            else
            {
                result.status = false;
                result.msg.Add(wpr.msg);
            }
            return result;
        }

        /// <summary>
        /// Deletes a record card in three steps whose order matters. First every entry of the card
        /// is deleted; then the card is read back for its canBeDeleted flag; only if that flag is
        /// true is the card itself deleted. Failed entry deletions are collected in msg but do not
        /// stop the check, because the server's flag decides. When the flag is false or the card
        /// cannot be read, cantBeDeleted is set and the method returns without the delete call.
        /// </summary>
        public NewKpoResult KEODelete(string keoId, MiejsceDzialalnosciClass mDzial, string clientId, string clientSecret)
        {
            NewKpoResult result = new NewKpoResult();
            // EupId must not be null: Equals on a null EupId throws instead of reaching the else
            // branch. The same check opens the other KEO methods below.
            if (mDzial != null && !mDzial.EupId.Equals(string.Empty))
            {
                StatusMsgResult token = AccessToken(mDzial.EupId, clientId, clientSecret);
                if (token.status)
                {
                    try
                    {
                        //usunięcie wszystkich wpisów w KEO Karcie
                        DeleteAllKeoEntry(keoId, token, result);
                    }
                    catch (Exception ex)
                    {
                        // An exception while listing or deleting entries still lets the method go
                        // on to the canBeDeleted check, which has the final say on whether the
                        // card delete is attempted.
                        result.status = false;
                        result.cantBeDeleted = true;
                        result.msg.Add("[DeleteAllKeoEntry] " + ex.Message);
                    }
                    // Starts false, so a card that cannot be read or parsed counts as not
                    // deletable.
                    bool mayBeDeleted = false;
                    try
                    {
                        // GetKeoCard returns null for any non-200 answer, which leaves
                        // mayBeDeleted false and leads to the early return below.
                        KeoDto keoCard = GetKeoCard(keoId, token);
                        if (keoCard != null)
                        {
                            mayBeDeleted = keoCard.canBeDeleted;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.status = false;
                        result.cantBeDeleted = true;
                        result.msg.Add("[Weryfikacja KEO] " + ex.Message);
                    }
                    if (!mayBeDeleted)
                    {
                        // After earlier failures this line is added to the ones already in msg, so
                        // the result can carry several messages.
                        result.msg.Add("Karta nie może być skasowana");
                        result.status = false;
                        result.cantBeDeleted = true;
                        return result;
                    }

                    var client = new RestClient(ApiAdress("WasteRegister/WasteRecordCard/v1/Keo/delete"));
                    RestRequest request = new RestRequest();
                    request.Method = Method.DELETE;
                    request.AddHeader("Accept", "*/*");
                    request.AddHeader("Content-Type", "application/json");
                    request.Parameters.Clear();
                    client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token.msg));
                    request.AddJsonBody(new KEODeleteRequest() { KeoId = keoId });
                    try
                    {
                        IRestResponse response = client.Execute(request);
                        // The card delete succeeds only on 204. Messages about failed entry
                        // deletions stay in msg even when status ends up true.
                        result.status = response.StatusCode == HttpStatusCode.NoContent;
                        result.msg.Add(response.Content);
                        if (!result.status)
                        {
                            result.msg.Add(string.Format("[KEODelete][{0}]{1}", response.StatusCode, response.Content));
                        }
                    }
                    catch (Exception ex)
                    {
                        result.status = false;
                        result.msg.Add(ex.Message);
                    }
                }
                else
                {
                    result.status = false;
                    result.msg.Add("Nie udało się pobrać tokena autoryzacyjnego");
                }
            }
            else
            {
                result.status = false;
                result.msg.Add("Nie udało się ustalić ID miejsca działalności");
            }
            return result;
        }

        /// <summary>
        /// The five kinds of entries a record card can hold. Each kind has its own search endpoint,
        /// delete endpoint and id field in GetAllKeoEntryIds and DeleteAllKeoEntry. Enum.GetValues
        /// returns them in declaration order, and entries are deleted in that order.
        /// </summary>
        private enum KeoKind
        {
            KeoGenerated,
            KeoExcavated,
            KeoCollected,
            KeoTreated,
            KeoForwarded
        }

        /// <summary>
        /// Reads one record card by id, passed in the query string of the URL. Returns the parsed
        /// KeoDto on 200 and null on any other status. Nothing is caught here; KEODelete catches
        /// exceptions around the call.
        /// </summary>
        private KeoDto GetKeoCard(string keoId, StatusMsgResult statusMsgResult)
        {
            var client = new RestClient(ApiAdress("/WasteRegister/WasteRecordCard/v1/Keo/card?KeoId=" + keoId));
            RestRequest request = new RestRequest();
            request.Method = Method.GET;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", statusMsgResult.msg));
            IRestResponse response = client.Execute(request);
            if (response.StatusCode.Equals(HttpStatusCode.OK))
            {
                return JsonConvert.DeserializeObject<KeoDto>(response.Content);
            }
            return null;
        }

        /// <summary>
        /// Collects the ids of all five entry kinds before deleting anything, then deletes them
        /// kind by kind in KeoKind order. The dictionary initializer runs the five searches in the
        /// listed order, so an exception from one of them (the collected search throws on failure)
        /// leaves the card untouched, because no delete has been sent yet. A delete that does not
        /// return 204 adds a message to keoDelResult but does not change its status or stop the
        /// loop.
        /// </summary>
        private void DeleteAllKeoEntry(string keoId, StatusMsgResult statusMsgResult, NewKpoResult keoDelResult)
        {
            Dictionary<KeoKind, List<string>> keoIds = new Dictionary<KeoKind, List<string>>
            {
                { KeoKind.KeoGenerated, GetAllKeoEntryIds(KeoKind.KeoGenerated, keoId, statusMsgResult, 1) },
                { KeoKind.KeoExcavated, GetAllKeoEntryIds(KeoKind.KeoExcavated, keoId, statusMsgResult, 1) },
                { KeoKind.KeoCollected, GetAllKeoEntryIds(KeoKind.KeoCollected, keoId, statusMsgResult, 1) },
                { KeoKind.KeoTreated, GetAllKeoEntryIds(KeoKind.KeoTreated, keoId, statusMsgResult, 1) },
                { KeoKind.KeoForwarded, GetAllKeoEntryIds(KeoKind.KeoForwarded, keoId, statusMsgResult, 1) }
            };
            foreach (KeoKind keoKey in Enum.GetValues(typeof(KeoKind)))
            {
                List<string> entryIds = keoIds[keoKey];
                // The URL and the body are chosen per entry by the switch below. Every KeoKind
                // value has a case, so both are set before DelKeoEntry runs.
                string requestUrl = "";
                object keoDeleteRequest = null;

                foreach (string entryId in entryIds)
                {
                    switch (keoKey)
                    {
                        case KeoKind.KeoGenerated:
                            requestUrl = "/WasteRegister/WasteRecordCard/v1/Keo/KeoGenerated/delete";
                            // Each kind's delete endpoint takes its own id property name, hence
                            // one anonymous object per case. Example: a generated entry 'g1' is
                            // sent as keoGeneratedId 'g1'.
                            keoDeleteRequest = new { keoGeneratedId = entryId };
                            break;
                        case KeoKind.KeoExcavated:
                            requestUrl = "/WasteRegister/WasteRecordCard/v1/Keo/KeoExcavated/delete";
                            keoDeleteRequest = new { keoExcavatedId = entryId };
                            break;
                        case KeoKind.KeoCollected:
                            requestUrl = "/WasteRegister/WasteRecordCard/v1/Keo/KeoCollected/delete";
                            keoDeleteRequest = new { keoCollectedId = entryId };
                            break;
                        case KeoKind.KeoTreated:
                            requestUrl = "/WasteRegister/WasteRecordCard/v1/Keo/KeoTreated/delete";
                            keoDeleteRequest = new { keoTreatedId = entryId };
                            break;
                        case KeoKind.KeoForwarded:
                            requestUrl = "/WasteRegister/WasteRecordCard/v1/Keo/KeoForwarded/delete";
                            keoDeleteRequest = new { keoForwardedId = entryId };
                            break;
                    }

                    IRestResponse delEntry = DelKeoEntry(requestUrl, statusMsgResult, keoDeleteRequest);
                    // Any status other than 204 is recorded with the entry id and kind, and the
                    // loop goes on with the next entry.
                    if (delEntry.StatusCode != HttpStatusCode.NoContent)
                    {
                        keoDelResult.msg.Add(string.Format("Nie udało się skasować wpisu id {0} rodzaj {1}", entryId, keoKey));
                    }
                }
            }
        }

        /// <summary>
        /// Returns every entry id of one kind for a card. It starts at pageIndex (DeleteAllKeoEntry
        /// passes 1) and recurses into the next page while the answer reports another page. The
        /// switch sets only one of the five response variables, so only one of the blocks below
        /// runs. With a page size of 50, 120 entries are read as pages 1, 2 and 3, giving 50, 50
        /// and 20 ids, returned in that order.
        /// </summary>
        private List<string> GetAllKeoEntryIds(KeoKind keoKind, string keoId, StatusMsgResult statusMsgResult, int pageIndex)
        {
            var result = new List<string>();

            // One variable per kind is needed because each kind's answer has its own response type
            // and property names, for example GeneratedKeos.Items versus collectedKeos.items.
            IRestResponse keoCollected = null,
                          keoGenerated = null,
                          keoExcavated = null,
                          keoTreated = null,
                          keoForwarded = null;

            switch (keoKind)
            {
                case KeoKind.KeoGenerated:
                    keoGenerated = SearchKeoEntries("/WasteRegister/WasteRecordCard/v1/Keo/KeoGenerated/search", keoId, statusMsgResult, pageIndex);
                    break;
                case KeoKind.KeoExcavated:
                    keoExcavated = SearchKeoEntries("/WasteRegister/WasteRecordCard/v1/Keo/KeoExcavated/search", keoId, statusMsgResult, pageIndex);
                    break;
                case KeoKind.KeoCollected:
                    keoCollected = SearchKeoEntries("/WasteRegister/WasteRecordCard/v1/Keo/KeoCollected/search", keoId, statusMsgResult, pageIndex);
                    break;
                case KeoKind.KeoTreated:
                    keoTreated = SearchKeoEntries("/WasteRegister/WasteRecordCard/v1/Keo/KeoTreated/search", keoId, statusMsgResult, pageIndex);
                    break;
                case KeoKind.KeoForwarded:
                    keoForwarded = SearchKeoEntries("/WasteRegister/WasteRecordCard/v1/Keo/KeoForwarded/search", keoId, statusMsgResult, pageIndex);
                    break;
            }

            // A failed search for this kind yields no ids and no error; among the kinds, only
            // collected turns a failure into an exception.
            if (keoGenerated != null && keoGenerated.IsSuccessful)
            {
                GeneratedEntryResp generatedEntryResp = JsonConvert.DeserializeObject<GeneratedEntryResp>(keoGenerated.Content);
                foreach (ItemGenerated itemGenerated in generatedEntryResp.GeneratedKeos.Items)
                {
                    result.Add(itemGenerated.KeoGeneratedId);
                }
                if (generatedEntryResp.GeneratedKeos.HasNextPage)
                {
                    // ++pageIndex changes only this call's copy, so the recursive call asks for
                    // the next page and its ids are appended after this page's ids.
                    result.AddRange(GetAllKeoEntryIds(keoKind, keoId, statusMsgResult, ++pageIndex));
                }
            }

            if (keoExcavated != null && keoExcavated.IsSuccessful)
            {
                ExcavatedEntryResp excavatedEntryResp = JsonConvert.DeserializeObject<ExcavatedEntryResp>(keoExcavated.Content);
                foreach (ItemExcavated itemExcavated in excavatedEntryResp.ExcavatedKeos.Items)
                {
                    result.Add(itemExcavated.KeoExcavatedId);
                }
                if (excavatedEntryResp.ExcavatedKeos.HasNextPage)
                {
                    result.AddRange(GetAllKeoEntryIds(keoKind, keoId, statusMsgResult, ++pageIndex));
                }
            }

            if (keoCollected != null && keoCollected.IsSuccessful)
            {
                CollectedEntryResp collectedEntryResp = JsonConvert.DeserializeObject<CollectedEntryResp>(keoCollected.Content);
                foreach (Item itemCollected in collectedEntryResp.collectedKeos.items)
                {
                    result.Add(itemCollected.keoCollectedId);
                }
                if (collectedEntryResp.collectedKeos.hasNextPage)
                {
                    result.AddRange(GetAllKeoEntryIds(keoKind, keoId, statusMsgResult, ++pageIndex));
                }
            }
            else
            {
                // Only a failed collected search throws, on any page. The exception reaches
                // KEODelete through DeleteAllKeoEntry, where it is recorded and cantBeDeleted is
                // set, all before any entry is deleted.
                if (keoCollected != null && !keoCollected.IsSuccessful)
                {
                    throw new Exception(string.Format("[KeoCollected/search][{0}]{1}{2}", keoCollected.StatusCode, keoCollected.Content, keoCollected.ErrorMessage));
                }
            }
            if (keoTreated != null && keoTreated.IsSuccessful)
            {
                TreatedEntryResp treatedEntryResp = JsonConvert.DeserializeObject<TreatedEntryResp>(keoTreated.Content);
                foreach (ItemTreated itemTreated in treatedEntryResp.TreatedKeos.Items)
                {
                    result.Add(itemTreated.KeoTreatedId);
                }
                if (treatedEntryResp.TreatedKeos.HasNextPage)
                {
                    result.AddRange(GetAllKeoEntryIds(keoKind, keoId, statusMsgResult, ++pageIndex));
                }
            }

            if (keoForwarded != null && keoForwarded.IsSuccessful)
            {
                ForwardedEntryResp forwardedEntryResp = JsonConvert.DeserializeObject<ForwardedEntryResp>(keoForwarded.Content);
                foreach (ItemForwarded itemForwarded in forwardedEntryResp.ForwardedForwardedKeos.Items)
                {
                    result.Add(itemForwarded.KeoForwardedId);
                }
                if (forwardedEntryResp.ForwardedForwardedKeos.HasNextPage)
                {
                    result.AddRange(GetAllKeoEntryIds(keoKind, keoId, statusMsgResult, ++pageIndex));
                }
            }
            return result;
        }

        /// <summary>
        /// Posts one page request for a card's entries to the given search endpoint and returns the
        /// raw response unchecked. GetAllKeoEntryIds handles the status and reads HasNextPage to
        /// decide whether to ask for the next index.
        /// </summary>
        private IRestResponse SearchKeoEntries(string requestUrl, string keoId, StatusMsgResult statusMsgResult, int pageIndex)
        {
            var client = new RestClient(ApiAdress(requestUrl));
            RestRequest request = new RestRequest();
            request.Method = Method.POST;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", statusMsgResult.msg));
            KEOEntrySearchRequest o = new KEOEntrySearchRequest() { KeoId = keoId };
            o.PaginationParameters.Order.OrderColumn = "keoCollectedId";
            o.PaginationParameters.Order.IsAscending = true;
            // 50 entries per page; a card with more entries is read over several calls, one per
            // page index.
            o.PaginationParameters.Page.Size = 50;
            o.PaginationParameters.Page.Index = pageIndex;
            request.AddJsonBody(o);
            return client.Execute(request);
        }

        /// <summary>
        /// Sends a DELETE with a JSON body to the given entry endpoint and returns the raw
        /// response. DeleteAllKeoEntry judges success by a 204 status.
        /// </summary>
        private IRestResponse DelKeoEntry(string requestUrl, StatusMsgResult statusMsgResult, object requestBody)
        {
            var client = new RestClient(ApiAdress(requestUrl));
            RestRequest request = new RestRequest();
            request.Method = Method.DELETE;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();
            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", statusMsgResult.msg));
            request.AddJsonBody(requestBody);
            return client.Execute(request);
        }

        /// <summary>
        /// Deletes a single collected entry by id through the same endpoint DeleteAllKeoEntry uses
        /// for that kind, but reports through a StatusMsgResult. A 204 is success, with the empty
        /// body in msg; any other status gives a prefixed code and body.
        /// </summary>
        public StatusMsgResult KEOEntryPrzyjeteDelete(string keoEntryId, MiejsceDzialalnosciClass mDzial, string clientId, string clientSecret)
        {
            StatusMsgResult result = new StatusMsgResult();
            if (mDzial != null && !mDzial.EupId.Equals(string.Empty))
            {
                StatusMsgResult token = AccessToken(mDzial.EupId, clientId, clientSecret);
                if (token.status)
                {
                    var client = new RestClient(ApiAdress("WasteRegister/WasteRecordCard/v1/Keo/KeoCollected/delete"));
                    RestRequest request = new RestRequest();
                    request.Method = Method.DELETE;
                    request.AddHeader("Accept", "*/*");
                    request.AddHeader("Content-Type", "application/json");
                    request.Parameters.Clear();
                    client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token.msg));
                    request.AddJsonBody(new KeoEntryPrzyjeteDeleteRequest() { KeoCollectedId = keoEntryId });
                    try
                    {
                        IRestResponse response = client.Execute(request);
                        result.status = response.StatusCode == HttpStatusCode.NoContent;
                        result.msg = response.Content;
                        if (!result.status)
                        {
                            result.msg = string.Format("[KEOEntryPrzyjeteDelete][{0}]{1}", response.StatusCode, response.Content);
                        }
                    }
                    catch (Exception ex)
                    {
                        result.status = false;
                        result.msg = ex.Message;
                    }
                }
                else
                {
                    result.status = false;
                    result.msg = "Nie udało się pobrać tokena autoryzacyjnego";
                }
            }
            else
            {
                result.status = false;
                result.msg = "Nie udało się ustalić ID miejsca działalności";
            }
            return result;
        }

        /// <summary>
        /// Creates a record card from NewKeo data. The waste code id, the four activity flags and
        /// the mass are copied, and the extended-code, reclassification and installation fields are
        /// always sent as false or empty. On success the raw body from NewKeo is parsed for
        /// CardNumber and KeoId. TmpId is echoed back whenever a request was made, so the caller
        /// can pair the answer with its own pending record.
        /// </summary>
        public NewKeoOutput KEO(NewKeo newKeoData, MiejsceDzialalnosciClass mDzial, string clientId, string clientSecret)
        {
            NewKeoOutput result = new NewKeoOutput();
            if (mDzial != null && !mDzial.EupId.Equals(string.Empty))
            {
                StatusMsgResult token = AccessToken(mDzial.EupId, clientId, clientSecret);
                if (token.status)
                {
                    KEOCreateInput k = new KEOCreateInput();

                    k.WasteCodeId = newKeoData.IdKodOdpadu;
                    k.IsWasteGenerating = newKeoData.WytwarzanieOdpadow;
                    k.IsWasteCollecting = newKeoData.ZbieranieOdpadow;
                    k.IsSalvage = newKeoData.Odzysk;
                    k.IsNeutralization = newKeoData.Unieszkodliwianie;
                    k.WasteMass = newKeoData.MasaOdpadowValue;
                    k.WasteCodeExtended = false;
                    k.WasteCodeExtendedDescription = "";
                    k.HazardousWasteReclassification = false;
                    k.HazardousWasteReclassificationDescription = "";
                    k.InstallationName = "";
                    // NewKeo returns the raw body in msg on 201; that body is parsed only in the
                    // success branch below.
                    StatusMsgResult post = NewKeo(token.msg, k);
                    result.Status = post.status;
                    result.TmpId = newKeoData.TmpId;
                    if (post.status)
                    {

                        // A body that parses to null makes the next line throw, and no catch
                        // surrounds it in this method.
                        KEOCreateOutput kop = JsonConvert.DeserializeObject<KEOCreateOutput>(post.msg);
                        result.CardNumber = kop.CardNumber;
                        result.KeoId = kop.KeoId;
                    }
                    else
                    {
                        result.Msg = post.msg;
                    }
                }
                else
                {
                    result.Status = false;
                    result.Msg = "Nie udało się pobrać tokena autoryzacyjnego";
                }
            }
            else
            {
                result.Status = false;
                result.Msg = "Nie udało się ustalić ID miejsca działalności";
            }
            return result;
        }

        /// <summary>
        /// Creates or updates one collected entry of a record card. An empty Id means create (POST,
        /// success on 201); any other Id updates that entry (PUT, success on 200). The local c
        /// records which branch ran, so the status check and the result filling below match it.
        /// After a create the result is filled from the server's answer; after an update it is
        /// rebuilt from the input, because that answer is not read.
        /// </summary>
        public KeoAddEntryPrzyjeteResponse AddEntryPrzyjete(AddEntryPrzyjeteItem przyjeteEntry, MiejsceDzialalnosciClass mDzial, string clientId, string clientSecret)
        {
            KeoAddEntryPrzyjeteResponse result = new KeoAddEntryPrzyjeteResponse();
            if (mDzial != null && !mDzial.EupId.Equals(string.Empty))
            {
                StatusMsgResult token = AccessToken(mDzial.EupId, clientId, clientSecret);
                if (token.status)
                {
                    RestClient client = null;
                    RestRequest request = null;
                    int c = 0;
                    // Id must not be null, because Trim on null throws and nothing here catches
                    // it. A whitespace-only Id counts as empty, so ' ' creates a new entry.
                    if (przyjeteEntry.Id.Trim().Equals(string.Empty)) //Dodawanie nowego wpisu
                    {
                        c = 1;//check add
                        client = new RestClient(ApiAdress("WasteRegister/WasteRecordCard/v1/Keo/KeoCollected/create"));
                        request = new RestRequest();
                        request.Method = Method.POST;
                        request.AddHeader("Accept", "*/*");
                        request.AddHeader("Content-Type", "application/json");
                        request.Parameters.Clear();
                        client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token.msg));
                        request.RequestFormat = DataFormat.Json;
                        // Makes RestSharp serialize the body with Newtonsoft.Json instead of its
                        // default serializer; it is called before AddJsonBody on both branches.
                        client.UseNewtonsoftJson();
                        // CollectionWay follows KpoId: an empty or whitespace KpoId gives
                        // NOT_OBLIGATED_WASTE_HOLDER, any other value BASED_ON_KPO_CARD. Example:
                        // KpoId '' is sent as not obligated, KpoId 'k1' as based on card k1. A
                        // null KpoId throws on Trim.
                        var userObject = new KeoCollectedInsert
                        {
                            CollectedDate = przyjeteEntry.DataPrzyjecia,
                            CollectedMass = przyjeteEntry.PrzyjetaMasaValue,
                            CollectionWay = (przyjeteEntry.KpoId.Trim().Equals(string.Empty) ? "NOT_OBLIGATED_WASTE_HOLDER" : "BASED_ON_KPO_CARD"),
                            KeoId = przyjeteEntry.KeoId,
                            KpoId = przyjeteEntry.KpoId
                        };
                        request.AddJsonBody(userObject);
                    }
                    else
                    {
                        //aktualizacja wpisu 
                        c = 2; //check update
                        client = new RestClient(ApiAdress("WasteRegister/WasteRecordCard/v1/Keo/KeoCollected/update"));
                        request = new RestRequest();
                        request.Method = Method.PUT;
                        request.AddHeader("Accept", "*/*");
                        request.AddHeader("Content-Type", "application/json");
                        request.Parameters.Clear();
                        client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token.msg));
                        client.UseNewtonsoftJson();

                        // The update body repeats every field and adds KeoCollectedId, so every
                        // value is sent again, including unchanged ones.
                        var userObject = new KeoCollectedUpdate
                        {
                            KeoCollectedId = przyjeteEntry.Id,
                            CollectedDate = przyjeteEntry.DataPrzyjecia,
                            CollectedMass = przyjeteEntry.PrzyjetaMasaValue,
                            CollectionWay = (przyjeteEntry.KpoId.Trim().Equals(string.Empty) ? "NOT_OBLIGATED_WASTE_HOLDER" : "BASED_ON_KPO_CARD"),
                            KeoId = przyjeteEntry.KeoId,
                            KpoId = przyjeteEntry.KpoId
                        };
                        request.AddJsonBody(userObject);
                    }
                    IRestResponse response = null;

                    try
                    {
                        response = client.Execute(request);
                        // An exception leaves response null. Status is then false, and the
                        // exception's message stays in Msg.
                        result.Status = (c == 1 && response.StatusCode == HttpStatusCode.Created) || (c == 2 && response.StatusCode == HttpStatusCode.OK);
                    }
                    catch (Exception ex2)
                    {
                        result.Status = false;
                        result.Msg = ex2.Message;
                    }


                    if (result.Status)
                    {
                        if (c == 1)
                        {
                            // Only the create answer is parsed. A null KpoId from the server is
                            // stored as an empty string, matching the update branch.
                            KeoAddEntryPrzyjeteResponse e = JsonConvert.DeserializeObject<KeoAddEntryPrzyjeteResponse>(response.Content);
                            result.CollectedDate = e.CollectedDate;
                            result.CollectedMass = e.CollectedMass;
                            result.CollectionWay = e.CollectionWay;
                            result.KeoCollectedId = e.KeoCollectedId;
                            result.KeoId = e.KeoId;
                            result.KpoId = e.KpoId != null ? e.KpoId : "";
                        }
                        if (c == 2)
                        {
                            result.CollectedDate = przyjeteEntry.DataPrzyjecia;
                            result.CollectedMass = przyjeteEntry.PrzyjetaMasaValue;
                            // CollectionWay is left empty after an update because no answer is
                            // parsed, although the request sent one of the two values.
                            result.CollectionWay = "";
                            result.KeoCollectedId = przyjeteEntry.Id;
                            result.KeoId = przyjeteEntry.KeoId;
                            result.KpoId = przyjeteEntry.KpoId != null ? przyjeteEntry.KpoId : "";
                        }

                    }
                    else if (response != null)
                    {
                        // For a non-success HTTP status the server's body is reported as is,
                        // without the status-code prefix the other methods add.
                        result.Msg = response.Content;
                    }

                }
                else
                {
                    result.Status = false;
                    result.Msg = "Nie udało się pobrać tokena autoryzacyjnego";
                }
            }
            else
            {
                result.Status = false;
                result.Msg = "Nie udało się ustalić ID miejsca działalności";
            }
            return result;
        }

        /// <summary>
        /// Looks up a record card by number, waste code and year through KEOSearch and returns the
        /// first hit in Item. Status reflects only the HTTP result: a 200 with no items still gives
        /// status true and leaves Item unset, so Item has to be checked as well.
        /// </summary>
        public KeoVerifyOutput KEOVerify(KeoVerifyItem keoVerIn, MiejsceDzialalnosciClass mDzial, string clientId, string clientSecret)
        {
            KeoVerifyOutput result = new KeoVerifyOutput();
            if (mDzial != null && !mDzial.EupId.Equals(string.Empty))
            {
                StatusMsgResult token = AccessToken(mDzial.EupId, clientId, clientSecret);
                if (token.status)
                {
                    KEOSearchRequest k = new KEOSearchRequest();
                    k.CardNumber = keoVerIn.KeoNumer;
                    k.WasteCode = keoVerIn.KodOdpadu;
                    k.Year = keoVerIn.Rok;
                    var keoSearch = KEOSearch(token.msg, k);
                    result.Status = keoSearch.status;
                    if (keoSearch.status)
                    {
                        var keos = JsonConvert.DeserializeObject<KEOSearchResponse>(keoSearch.msg);
                        if (keos != null && keos.items != null && keos.items.Count > 0)
                        {
                            // Only the first item of the answer is kept, so a search that matches
                            // several cards returns one of them.
                            result.Item = keos.items[0];
                        }
                    }
                    if (!keoSearch.status)
                    {
                        result.Msg = keoSearch.msg;
                    }
                }
                else
                {
                    result.Status = false;
                    result.Msg = "Nie udało się pobrać tokena autoryzacyjnego";
                }
            }
            else
            {
                result.Status = false;
                result.Msg = "Nie udało się ustalić ID miejsca działalności";
            }
            return result;
        }

        /// <summary>
        /// Updates a record card with the same field mapping and fixed defaults as KEO, plus the
        /// KeoId that selects the card. Only a status and an error message come back, because the
        /// response body is not read. TmpId is echoed as in KEO.
        /// </summary>
        public NewKeoOutput KEOEdit(EditKeo editKeoData, MiejsceDzialalnosciClass mDzial, string clientId, string clientSecret)
        {
            NewKeoOutput result = new NewKeoOutput();
            if (mDzial != null && !mDzial.EupId.Equals(string.Empty))
            {
                StatusMsgResult token = AccessToken(mDzial.EupId, clientId, clientSecret);
                if (token.status)
                {
                    KEOUpdateRequest k = new KEOUpdateRequest();
                    k.KeoId = editKeoData.KeoId;
                    k.WasteCodeId = editKeoData.IdKodOdpadu;
                    k.IsWasteGenerating = editKeoData.WytwarzanieOdpadow;
                    k.IsWasteCollecting = editKeoData.ZbieranieOdpadow;
                    k.IsSalvage = editKeoData.Odzysk;
                    k.IsNeutralization = editKeoData.Unieszkodliwianie;
                    k.WasteMass = editKeoData.MasaOdpadowValue;
                    k.WasteCodeExtended = false;
                    k.WasteCodeExtendedDescription = "";
                    k.HazardousWasteReclassification = false;
                    k.HazardousWasteReclassificationDescription = "";
                    k.InstallationName = "";
                    StatusMsgResult put = UpdateKEO(token.msg, k);
                    result.Status = put.status;
                    result.TmpId = editKeoData.TmpId;
                    if (!put.status)
                    {
                        result.Msg = put.msg;
                    }
                }
                else
                {
                    result.Status = false;
                    result.Msg = "Nie udało się pobrać tokena autoryzacyjnego";
                }
            }
            else
            {
                result.Status = false;
                result.Msg = "Nie udało się ustalić ID miejsca działalności";
            }
            return result;

        }

        /// <summary>
        /// Creates or updates a planned transfer card, depending on inputData.fileType. In order,
        /// it resolves the sender's eupId and token, the carrier's and receiver's company ids, the
        /// receiver's eupId, the waste code id and, if one is given, the waste process id. The
        /// first step that fails adds its message and skips the rest. The card is sent through
        /// SendKPO or UpdateKPO, and on success the raw response body is returned in
        /// newKpoResponse.
        /// </summary>
        public NewKpoResult KPO(NewKpoInputData inputData)
        {
            NewKpoResult result = new NewKpoResult();
            StatusMsgResult wpr = null;
            // Same EUPID: shortcut as in KPODelete: a province such as 'EUPID:abc' bypasses the
            // address lookup in GetEup.
            if (inputData.province.Contains("EUPID:"))
            {
                wpr = new StatusMsgResult();
                wpr.msg = inputData.province.Replace("EUPID:", "").Trim();
                wpr.status = !wpr.msg.Trim().Equals(string.Empty);
            }
            else
                wpr = GetEup(inputData.clientId, inputData.clientSecret, inputData.province, inputData.district, inputData.commune, inputData.locality, inputData.street, inputData.buildingNumber, inputData.localNumber);

            string przewoznikCompanyId = string.Empty;
            string odbiorcaCompanyId = string.Empty;

            if (wpr.status)
            {
                // One token, fetched for the sender's eupId, serves every lookup below and the
                // final send.
                StatusMsgResult token = AccessToken(wpr.msg, inputData.clientId, inputData.clientSecret);
                if (token.status)
                {
                    // A carrier given as 'CLIENTID:<id>' is used directly as a company id. Any
                    // other value is a search value for GetPodmiot; its failure message is dropped
                    // and surfaces later only as the generic not-found message.
                    if (inputData.przewoznikNip.StartsWith("CLIENTID"))
                        przewoznikCompanyId = inputData.przewoznikNip.Replace("CLIENTID:", "");
                    else
                    {
                        StatusMsgResult podmiot = GetPodmiot(token.msg, inputData.przewoznikNip);
                        if (podmiot.status)
                            przewoznikCompanyId = podmiot.msg;
                    }
                    string odbiorcaEupId = string.Empty;

                    // The receiver field has three forms. A ';'-separated list with
                    // ODBIORCAEUPID:<eupId> and CLIENTID:<companyId> parts supplies both ids; it
                    // is recognised only when the marker is not at position 0. Example:
                    // 'CLIENTID:c1;ODBIORCAEUPID:e1' gives company c1 and eupId e1. Otherwise
                    // 'CLIENTID:<id>' supplies the company id, and any other value is looked up
                    // with GetPodmiot.
                    if (inputData.odbiorcaNip.IndexOf("ODBIORCAEUPID") > 0)
                    {
                        string[] p = inputData.odbiorcaNip.Split(';');
                        foreach (string s in p)
                        {
                            // Parts matching neither prefix are ignored, and a repeated part
                            // overwrites the earlier value.
                            if (s.StartsWith("ODBIORCAEUPID"))
                                odbiorcaEupId = s.Replace("ODBIORCAEUPID:", "");
                            else
                                if (s.StartsWith("CLIENTID"))
                                odbiorcaCompanyId = s.Replace("CLIENTID:", "");

                        }
                    }
                    else
                        if (inputData.odbiorcaNip.StartsWith("CLIENTID"))
                        odbiorcaCompanyId = inputData.odbiorcaNip.Replace("CLIENTID:", "");
                    else
                    {
                        StatusMsgResult podmiot = GetPodmiot(token.msg, inputData.odbiorcaNip);
                        if (podmiot.status)
                            odbiorcaCompanyId = podmiot.msg;
                    }


                    // The carrier is checked before the receiver, so when both are unknown only
                    // the carrier's not-found message is reported.
                    if (przewoznikCompanyId != string.Empty)
                    {
                        if (odbiorcaCompanyId != string.Empty)
                        {
                            StatusMsgResult eupIdFromSiedziba = null;
                            // The same position test as above decides whether the receiver's eupId
                            // came with the input or is taken, through GetEupById, as the first
                            // place of business of the receiver company.
                            if (inputData.odbiorcaNip.IndexOf("ODBIORCAEUPID") > 0)
                            {
                                eupIdFromSiedziba = new StatusMsgResult();
                                eupIdFromSiedziba.status = true;
                                eupIdFromSiedziba.msg = odbiorcaEupId;
                            }
                            else
                                eupIdFromSiedziba = GetEupById(token.msg, odbiorcaCompanyId);

                            if (eupIdFromSiedziba.status)
                            {
                                StatusMsgResult wasteCode = GetWasteCode(token.msg, inputData.wasteCode);
                                if (wasteCode.status)
                                {
                                    StatusMsgResult wasteProcess = null;
                                    // An empty process code skips the lookup and leaves
                                    // wasteProcess null, which below means the card is sent
                                    // without a process id. wasteProcessCode must not be null,
                                    // because Equals is called on it.
                                    if (!inputData.wasteProcessCode.Equals(string.Empty))
                                    {
                                        wasteProcess = GetWasteProcess(token.msg, inputData.wasteProcessCode);
                                    }
                                    
                                    // KPORequestBasic holds the shared fields. The concrete type
                                    // follows fileType, and an update also carries the kpoId of
                                    // the card to change.
                                    KPORequestBasic kpoRequest = null;
                                    if (inputData.fileType == BdoFileType.newKpo)
                                    {
                                        kpoRequest = new KPORequest();
                                    }
                                    if (inputData.fileType == BdoFileType.updateKpo)
                                    {
                                        kpoRequest = new KPOUpdateRequest();
                                        ((KPOUpdateRequest)kpoRequest).kpoId = inputData.kpoId;
                                    }
                                    // Vehicle number, mass and planned transport time are copied
                                    // from the input as given; the ids come from the lookups
                                    // above.
                                    kpoRequest.carrierCompanyId = przewoznikCompanyId;
                                    kpoRequest.receiverCompanyId = odbiorcaCompanyId;
                                    kpoRequest.receiverEupId = eupIdFromSiedziba.msg;
                                    kpoRequest.wasteCodeId = wasteCode.value;
                                    kpoRequest.vehicleRegNumber = inputData.carNumber;
                                    kpoRequest.wasteMass = inputData.wasteMass;
                                    kpoRequest.plannedTransportTime = inputData.plannedTransportTime;

                                    // A failed process lookup marks the result as failed here, and
                                    // the condition below then keeps the card from being sent.
                                    if (wasteProcess != null)
                                    {
                                        if (wasteProcess.status)
                                            kpoRequest.wasteProcessId = wasteProcess.value.ToString();
                                        else
                                        {
                                            result.status = false;
                                            result.msg.Add(wasteProcess.msg);
                                        }
                                    }
                                    // These fields are always sent empty, with reclassification
                                    // false, whatever the input holds.
                                    kpoRequest.certificateNumberAndBoxNumbers = "";
                                    kpoRequest.additionalInfo = inputData.info;
                                    kpoRequest.wasteCodeExtendedDescription = "";
                                    kpoRequest.hazardousWasteReclassification = false;
                                    kpoRequest.hazardousWasteReclassificationDescription = "";

                                    // The card is sent when no process code was given or when its
                                    // lookup succeeded.
                                    if (wasteProcess == null || (wasteProcess != null && wasteProcess.status))
                                    {
                                        StatusMsgResult kpo = null;
                                        // Each cast back to the concrete type matches the object
                                        // created above for the same fileType.
                                        switch (inputData.fileType)
                                        {
                                            case BdoFileType.newKpo:
                                                kpo = SendKPO(token.msg, (KPORequest)kpoRequest);
                                                break;
                                            case BdoFileType.updateKpo:
                                                kpo = UpdateKPO(token.msg, (KPOUpdateRequest)kpoRequest);
                                                break;
                                        }

                                        // On success, newKpoResponse holds the raw response body,
                                        // not a parsed object; on failure, the prefixed message
                                        // from SendKPO or UpdateKPO is added.
                                        result.status = kpo.status;
                                        if (result.status)
                                        {
                                            result.newKpoResponse = kpo.msg;
                                        }
                                        else
                                        {
                                            result.msg.Add(kpo.msg);
                                        }
                                    }
                                }
                                else
                                {
                                    result.status = false;
                                    result.msg.Add(wasteCode.msg);
                                }
                            }
                            else
                            {
                                result.status = false;
                                result.msg.Add(eupIdFromSiedziba.msg);
                            }
                        }
                        else
                        {
                            result.status = false;
                            result.msg.Add(string.Format("Nie znaleziono podmiotu {0}", inputData.odbiorcaNip));
                        }
                    }
                    else
                    {
                        result.status = false;
                        result.msg.Add(string.Format("Nie znaleziono podmiotu {0}", inputData.przewoznikNip));
                    }
                }
                else
                {
                    result.status = false;
                    result.msg.Add(token.msg);
                }
            }
            else
            {
                result.status = false;
                result.msg.Add(wpr.msg);
            }
            return result;
        }

        /// <summary>
        /// Takes no arguments and sets nothing, so an instance carries no state of its own.
        /// </summary>
        public BdoApiClient(){}
    }
}

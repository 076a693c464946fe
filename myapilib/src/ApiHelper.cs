/*
 * Sends HTTP GET requests to one web service, either a local host on port 5000 or a fixed remote
 * host, chosen per call by the UseLocalHost flag. Each async method builds a query URL, runs the
 * request inside Task.Run on one shared HttpClient, and returns the response body as a string.
 * Non-success status codes come back as text such as "Error: NotFound" rather than as exceptions.
 * GetProductPolling gives synchronous callers the result of GetProduct by sleeping until that task
 * completes.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace my_api_lib
{


    public class ApiHelper
    {
        /// <summary>
        /// One client is shared by every call on this instance, so its timeout and connection pool
        /// apply to all requests it sends.
        /// </summary>
        private readonly HttpClient _client;

        /// <summary>
        /// This is a public field, read inside each request's task when that task runs, so changing
        /// it while a call is pending can change which host that call uses.
        /// </summary>
        public bool UseLocalHost = false;

        public ApiHelper()
        {
            _client = new HttpClient();

            // Requests running past 10 seconds are cancelled. GetFilteredProductIdsAsync and
            // GetRecordsByColumnAsync turn that into a message, while the other async methods let
            // the exception reach the caller through the awaited task.
            _client.Timeout = TimeSpan.FromSeconds(10);
        }

        public async Task<string> GetCategories()
        {
            // Task.Run moves the request onto a thread-pool thread. A non-success status is
            // returned as "Error: " plus the status name instead of being thrown.
            var myTask = Task.Run(async () =>
            {
                string apiUrl = (UseLocalHost ? "http://localhost:5000" : "http://203.0.113.10:5000") + "/api/categories/formatted";

                HttpResponseMessage response = await _client.GetAsync(apiUrl);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : $"Error: {response.StatusCode}";
            });
            // ConfigureAwait(false) resumes without the caller's synchronization context, so
            // finishing this method does not need that context to be free.
            string result = await myTask.ConfigureAwait(false);
            return result;
        }

        public async Task<string> PrintDatabaseSchema(string phrase)
        {
            var myTask = Task.Run(async () =>
            {
                string apiUrl = "";
                if (!UseLocalHost)
                {
                    // The phrase is escaped before it goes into the query, so characters such as &
                    // or spaces cannot split it into extra parameters.
                    apiUrl = $"http://203.0.113.10:5000/schema?password={Uri.EscapeDataString(phrase)}";
                }
                else
                {
                    apiUrl = $"http://localhost:5000/schema?password={Uri.EscapeDataString(phrase)}";
                }

                HttpResponseMessage response = await _client.GetAsync(apiUrl);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : $"Error: {response.StatusCode}";
            });
            string result = await myTask.ConfigureAwait(false);
            return result;
        }

        public async Task<string> GetProduct(int[] productIds)
        {
            var myTask = Task.Run(async () =>
            {
                // A null or empty array returns a fixed message without sending any request.
                if (productIds == null || productIds.Length == 0)
                {
                    return "No product IDs provided.";
                }
                var apiUrl = "";
                if (UseLocalHost)
                {
                    // Each ID becomes a repeated productIds parameter, so {3, 7} gives
                    // ?productIds=3&productIds=7. The IDs are ints, so they need no escaping.
                    apiUrl = $"http://localhost:5000/api/products/batch?productIds=" + string.Join("&productIds=", productIds);
                }
                else
                {
                    apiUrl = $"http://203.0.113.10:5000/api/products/batch?productIds=" + string.Join("&productIds=", productIds);
                }

                HttpResponseMessage response = await _client.GetAsync(apiUrl);

                // Success returns the body, a 404 gets its own no-data message, and every other
                // status falls through to the generic error text.
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return "No data found for the given Product IDs.";
                }
                else
                {
                    return $"Error: {response.StatusCode}";
                }

            });

            string result = await myTask.ConfigureAwait(false);
            return result;
        }

        public string GetProductPolling(int[] productIds)
        {
            // This blocks the calling thread, checking every 100 ms until GetProduct's task
            // completes. Result then returns the string, or rethrows a failure wrapped in an
            // AggregateException.
            Task<string> myTask = GetProduct(productIds);
            while (!myTask.IsCompleted)
            {
                System.Threading.Thread.Sleep(100);
            }

            return myTask.Result;
        }

        public async Task<string> GetRecordsByColumnAsync(string tableName, string columnName)
        {
            var myTask = Task.Run(async () =>
            {
                try
                {
                    // Null names become empty strings before escaping, because
                    // Uri.EscapeDataString throws on null.
                    string url = (UseLocalHost ? "http://localhost:5000" : "http://203.0.113.10:5000") + "/api/records/fetch?tableName=" + Uri.EscapeDataString(tableName ?? "") + "&columnName=" + Uri.EscapeDataString(columnName ?? "");
                    HttpResponseMessage response = await _client.GetAsync(url);

                    if (response.IsSuccessStatusCode)
                    {
                        // Return response as string
                        return await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        return $"Error: {response.StatusCode}";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including the client timeout, is returned as text rather than
                    // propagated.
                    return "An error occurred: " + ex.Message;
                }
            });
            string result = await myTask.ConfigureAwait(false);
            return result;
        }

        public async Task<string> GetFilteredProductIdsAsync(string mtr, string rnr, int styleIndex, int isProValue, int ctg_id, string[] keyword)
        {
            var myTask = Task.Run(async () =>
            {
                try
                {
                    string url = "";
                    // isProValue is an int, so it is sent as digits, such as isProValue=1. ctg_id
                    // uses invariant formatting, which keeps the number free of culture-specific
                    // characters.
                    if (!UseLocalHost)
                        url = "http://203.0.113.10:5000/api/products/filtered?mtr=" + Uri.EscapeDataString(mtr ?? "") + "&rnr=" + Uri.EscapeDataString(rnr ?? "") + "&" + $"styleIndex={styleIndex}&" + "isProValue=" + isProValue.ToString().ToLower() + "&ctg_id=" + ctg_id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    else
                        url = "http://localhost:5000/api/products/filtered?mtr=" + Uri.EscapeDataString(mtr ?? "") + "&rnr=" + Uri.EscapeDataString(rnr ?? "") + "&" + $"styleIndex={styleIndex}&" + "isProValue=" + isProValue.ToString().ToLower() + "&ctg_id=" + ctg_id.ToString(System.Globalization.CultureInfo.InvariantCulture);


                    // Add the keyword array to the URL
                    if (keyword != null && keyword.Length > 0)
                    {
                        // Null or empty words are skipped, so ["red", "", "big box"] appends
                        // &keyword=red&keyword=big%20box.
                        foreach (var word in keyword)
                        {
                            if (!string.IsNullOrEmpty(word))
                            {
                                url += "&keyword=" + Uri.EscapeDataString(word);
                            }
                        }
                    }

                    // Send GET request
                    try
                    {
                        // A client timeout surfaces as a TaskCanceledException whose token was
                        // never cancelled. The filter below sends that case to the timeout message
                        // and leaves other failures to the generic handler.
                        var response = await _client.GetAsync(url);

                        if (response.IsSuccessStatusCode)
                        {
                            // Return response as string
                            var rawResult = await response.Content.ReadAsStringAsync(); // Get the raw response as a string
                            // A successful response with an empty or whitespace body is reported
                            // as "No products found."
                            return string.IsNullOrWhiteSpace(rawResult) ? "No products found." : rawResult;

                        }
                        else
                        {
                            return $"Error: {response.StatusCode}";
                        }
                    }
                    catch (TaskCanceledException ex) when (!ex.CancellationToken.IsCancellationRequested)
                    {
                        // Explicitly handle the 10-second timeout
                        return "Request timed out after 10 seconds.";
                    }

                    catch (Exception ex)
                    {
                        return "An error occurred: " + ex.Message;
                    }
                }
                catch (Exception ex)
                {
                    // This outer handler covers exceptions raised while building the URL, before
                    // the inner try is reached.
                    return "An error occurred: " + ex.Message;
                }
            });

            string result = await myTask.ConfigureAwait(false);
            return result;
        }

        public async Task<string> GetUserPlanInfo(string email)
        {
            // A null or empty email returns at once, before any task starts, so no request is
            // sent.
            if (string.IsNullOrEmpty(email)) return "Email is required.";
            var myTask = Task.Run(async () =>
            {
                string apiUrl = "";
                if (UseLocalHost)
                {
                    apiUrl = $"http://localhost:5000/api/UserPlan/plan-details?email=" + Uri.EscapeDataString(email);
                }
                else
                {
                    apiUrl = $"http://203.0.113.10:5000/api/UserPlan/plan-details?email=" + Uri.EscapeDataString(email);
                }

                HttpResponseMessage response = await _client.GetAsync(apiUrl);

                // Unlike GetRecordsByColumnAsync, this method has no catch, so network errors and
                // timeouts propagate to whoever awaits it.
                var apiResponse = response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : $"Error: {response.StatusCode}";
                return apiResponse;
            });
            string result = await myTask.ConfigureAwait(false);
            return result;
        }
    }
}

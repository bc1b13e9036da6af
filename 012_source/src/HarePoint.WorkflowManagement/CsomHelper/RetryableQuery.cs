using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HarePoint.SharePoint.Common;
using System.Net;
using System.IO;

namespace HarePoint.WorkflowManagement.CsomHelpers
{
    /// <summary>
    /// A helper class that can be used to execute a SharePoint CSOM query with configurable number of retries 
    /// (default 7) and ability to configure reaction to exceptions that can potentially be resolved by a retry.
    /// </summary>
    public abstract class RetryableQuery
    {
        /// <summary>
        /// Initializes an instance of RetryableQuery.
        /// </summary>
        protected RetryableQuery() { }

        /// <summary>
        /// Raised when a network related error persists after all retries have been used up. 
        /// Can be used for configurable reaction to the exception allowing retry at the discretion of the user.
        /// </summary>
        public event EventHandler<RetriableNetworkErrorEventArgs> NetworkError;
        
        /// <summary>
        /// The maximum number of retries. Default = 7 (8 total attempts).
        /// </summary>
        public const int MaxRetries = 7;

        /// <summary>
        /// Delay between retries, in ms, for exponential backoff. 
        /// Default = 5000.
        /// </summary>
        protected const int BackoffInterval = 5000;

        public bool IsTrace { get; set; }

        protected bool IsDebug(int i) => false;

        protected int _retryAfter = 0;
        
        /// <summary>
        /// Adds a query to the list of queries to be executed.
        /// </summary>
        /// <param name="query">A CSOM query delegate.</param>
        /// <returns>The same query with new query added.</returns>
        public RetryableQuery Add(Action query)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            _queries.Add(query);

            return this;
        }

        protected abstract Task ExecuteNowAsync(int i);

        protected abstract void ExecuteNow(int i);

        protected void RaiseNetworkError(object sender, RetriableNetworkErrorEventArgs args)
        {
            this.NetworkError?.Invoke(sender, args);
        }

        /// <summary>
        /// A shortcut method that performs both Add and ExecuteQuery.
        /// </summary>
        /// <param name="query">A CSOM query delegate.</param>
        /// <param name="appendToException">Message that will be appended to exception information, in case exception occurs and is not retried.</param>
        public bool ExecuteQuery(Action query, string appendToException = null)
        {
            _queries.Add(query);

            return ExecuteQuery(appendToException);
        }

        /// <summary>
        /// A shortcut method that performs both Add and ExecuteQueryAsync.
        /// </summary>
        /// <param name="query">A CSOM query delegate.</param>
        /// <param name="appendToException">Message that will be appended to exception information, in case exception occurs and is not retried.</param>
        public async Task<bool> ExecuteQueryAsync(Action query, string appendToException = null)
        {
            _queries.Add(query);

            return await ExecuteQueryAsync(appendToException);
        }

        /// <summary>
        /// Executes collected CSOM queries against the SharePoint. If ClientContext throws an exception that could potentially be 
        /// resolved by retrying, ExecuteQuery pauses the execution and reexecutes the collected queries. Exponential backoff strategy 
        /// is used between the requests to reduce the number of unsuccessful requests, to manage the number of requests on SharePoint.
        /// The query list is cleared once the request has completed.
        /// </summary>
        /// <param name="appendToException">Message that will be appended to exception information, in case exception occurs and is not retried.</param>
        public bool ExecuteQuery(string appendToException = null)
        {
            try
            {
                ExecuteWithRetries();
            }
            catch (Exception exception)
            {
                if (!string.IsNullOrWhiteSpace(appendToException))
                {
                    throw new Exception($"{appendToException} {exception.Message}", exception);
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                _queries.Clear();
            }

            return true;
        }

        /// <summary>
        /// Executes collected CSOM queries asyncronously against the SharePoint. If ClientContext throws an exception that could potentially be 
        /// resolved by retrying, ExecuteQuery pauses the execution and reexecutes the collected queries. Exponential backoff strategy 
        /// is used between the requests to reduce the number of unsuccessful requests, to manage the number of requests on SharePoint.
        /// The query list is cleared once the request has completed.
        /// </summary>
        /// <param name="appendToException">Message that will be appended to exception information, in case exception occurs and is not retried.</param>
        public async Task<bool> ExecuteQueryAsync(string appendToException = null)
        {
            try
            {
                await ExecuteWithRetriesAsync();
            }
            catch (Exception exception)
            {
                if (!string.IsNullOrWhiteSpace(appendToException))
                {
                    throw new Exception($"{appendToException} {exception.Message}", exception);
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                _queries.Clear();
            }

            return true;
        }

        protected void ExecuteWithRetries()
        {
            for (int i = 0; i <= RetryableQuery.MaxRetries; i++)
            {
                this.PreExecute();

                try
                {
                    ExecuteQueries();
                    ExecuteNow(i);
                    break; // success, so no more retries are needed
                    
                }
                catch (RetriableContextException rcx)
                {
                    if (i < RetryableQuery.MaxRetries)
                    {
                        if ((rcx.InnerException is WebException webException)
                            && (webException.Response is HttpWebResponse webResponse))
                        {
                             this._retryAfter = 0;
                            try
                            {
                                OnWriteToLog(string.Join(" ", webResponse.Headers.Keys.OfType<string>()));
                                this._retryAfter = int.Parse(webResponse.Headers["Retry-After"].ToString());
                            }
                            catch { }
                           
                        }

                        OnWriteToLog($"Network related error occured. {rcx.Message}");
                        Wait(i, this._retryAfter);
                        continue;
                    }
                    else
                    {
                        if (AskToRetry(rcx))
                        {
                            i = 0;
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }

                }
                catch (TooManyResourcesException tmrex)
                {
                    OnWriteToLog($"Request used too many resources. {tmrex.Message}");
                    throw;
                }
                catch (WebException wx)
                {
                    if (i < RetryableQuery.MaxRetries && wx.Response is HttpWebResponse response
                        && (response.StatusCode == HttpStatusCode.ServiceUnavailable || (int)response.StatusCode == 429
                        || IsDebug(i)))
                    {
                        this._retryAfter = 0;
                        try
                        {
                            OnWriteToLog(string.Join(" ", response.Headers.Keys.OfType<string>()));
                            this._retryAfter = int.Parse(response.Headers["Retry-After"].ToString());
                        }
                        catch { }

                        if (this.IsTrace)
                        {
                            break;
                        }
                        OnWriteToLog($"SharePoint request frequency exceeded usage limits. Request will be retried after pause. {wx.Message}");
                        Wait(i, this._retryAfter);
                        continue;
                    }
                    else
                    {
                        if (AskToRetry(wx))
                        {
                            i = 0;
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                catch (IOException iox)
                {
                    if (i < RetryableQuery.MaxRetries)
                    {
                        OnWriteToLog($"Network related error occured. Request will be retried after pause. {iox.Message}");
                        Wait(i);
                        continue;
                    }
                    else
                    {
                        if (AskToRetry(iox))
                        {
                            i = 0;
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                catch (Exception)
                {
                    if (i < RetryableQuery.MaxRetries && IsDebug(i))
                    {
                        Wait(i);
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    this.PostExecute();
                }
            }
        }

        protected bool AskToRetry(Exception e)
        {
            var args = new RetriableNetworkErrorEventArgs(e);
            RaiseNetworkError(this, args);
            return args.Handled && args.Result == RetriableNetworkErrorDialogResult.Retry;
        }

        protected async Task ExecuteWithRetriesAsync()
        {
            
            for (int i = 0; i <= RetryableQuery.MaxRetries; i++)
            {
                this.PreExecute();

                try
                {
                    ExecuteQueries();
                    await ExecuteNowAsync(i);
                    break; // success, so no more retries are needed

                }
                catch (RetriableContextException rcx)
                {
                    if (i < RetryableQuery.MaxRetries)
                    {
                        if ((rcx.InnerException is WebException webException) 
                            && (webException.Response is HttpWebResponse webResponse))
                        {
                            this._retryAfter = 0;
                            try
                            {
                                OnWriteToLog(string.Join(" ", webResponse.Headers.Keys.OfType<string>()));
                                this._retryAfter = int.Parse(webResponse.Headers["Retry-After"].ToString());
                            }
                            catch { }

                        }
                        OnWriteToLog($"Network related error occured. {rcx.Message}");
                        Wait(i, this._retryAfter);
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (TooManyResourcesException tmrex)
                {
                    OnWriteToLog($"Request used too many resources. {tmrex.Message}");
                    throw;
                }
                catch (WebException wx)
                {
                    if (i < RetryableQuery.MaxRetries && wx.Response is HttpWebResponse response
                        && (response.StatusCode == HttpStatusCode.ServiceUnavailable || (int)response.StatusCode == 429
                        || IsDebug(i)))
                    {
                        this._retryAfter = 0;
                        try
                        {
                            OnWriteToLog(string.Join(" ", response.Headers.Keys.OfType<string>()));
                            this._retryAfter = int.Parse(response.Headers["Retry-After"].ToString());
                        }
                        catch { }

                        if (this.IsTrace)
                        {
                            break;
                        }
                        OnWriteToLog($"SharePoint request frequency exceeded usage limits. Request will be retried after pause. {wx.Message}");
                        Wait(i, this._retryAfter);
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (IOException iox)
                {
                    if (i < RetryableQuery.MaxRetries)
                    {
                        OnWriteToLog($"Network related error occured. Request will be retried after pause. {iox.Message}");
                        Wait(i);
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception)
                {
                    if (i < RetryableQuery.MaxRetries && IsDebug(i))
                    {
                        Wait(i);
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    this.PostExecute();
                }
            }
        }

        protected void OnWriteToLog(string message)
        {
           
        }

        /// <summary>
        /// Pauses the execution for a period (in milliseconds) calculated by the back-off algorithm based
        /// on the given attemptNumber, or for the period requested by the server if that is longer.
        /// </summary>
        /// <param name="attemptNumber">Zero based attempt number.</param>
        /// <param name="retryAfter">The delay requested by the server, in seconds.</param>
        protected void Wait(int attemptNumber, int retryAfter = 0)
        {
            var exponentialCalc = (int)Math.Pow(attemptNumber, 2) * RetryableQuery.BackoffInterval + 1000;
            var retryAfterCalc = retryAfter * 1000;
            Task.Delay(Math.Max(exponentialCalc, retryAfterCalc)).Wait();
        }

        /// <summary>
        /// Executes collected queries against SharePoint ClientContext.
        /// </summary>
        protected virtual void ExecuteQueries()
        {
            _queries.ForEach(a => a());
        }

        /// <summary>
        /// Called before each attempt to execute the queries.
        /// </summary>
        protected virtual void PreExecute()
        {
        }

        /// <summary>
        /// Called after each attempt to execute the queries.
        /// </summary>
        protected virtual void PostExecute()
        {
        }

        /// <summary>
        /// Private queries list that holds queries pending execution.
        /// </summary>
        protected readonly List<Action> _queries = new List<Action>();
    }
}

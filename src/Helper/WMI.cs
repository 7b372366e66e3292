/*
 * Turns the observable result stream of an asynchronous CIM method call into a blocking wait, and
 * supplies console callbacks for operation messages, progress, errors and prompts. The caller
 * subscribes a CimOperation_CustomAwaiter to the operation. OnNext gathers streamed result
 * instances and the latest request state, OnCompleted or OnError releases a one-shot event, and
 * GetResultsAndEvents waits on that event and hands back what was gathered. An awaiter serves only
 * one operation, because its event is never reset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Management.Infrastructure;
using CytaTro.Server.DraroTec;
using DraroTec.Modules.Helper.CIM;
using Microsoft.Management.Infrastructure.Options;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    /// <summary>
    /// More or less custom CIM awaiter for async callbacks.
    /// <para>
    /// Will call <see cref="ManualResetEventSlim.Set()"/> on any <see cref="IObserver{T}.OnError(Exception)"/>
    /// or <see cref="IObserver{T}.OnCompleted()"/> delivered.
    /// </para>
    /// </summary>
    internal class CimOperation_CustomAwaiter : IObserver<CimMethodResultBase>, IDisposable
    {
        private readonly ManualResetEventSlim completedEvent = new ManualResetEventSlim(initialState: false);

        /// <summary>
        /// Filled by OnNext and returned by reference from GetResultsAndEvents.
        /// </summary>
        private readonly List<CimInstance> results = new List<CimInstance>();

        /// <summary>
        /// Starts as Failed and keeps that value unless a RequestState property arrives in OnNext.
        /// </summary>
        private RequestStateEnum requestState = RequestStateEnum.Failed;

        private bool disposedValue;

        /// <summary>
        /// Simply sets the Compilation event, so this object cannot be used for another call anymore.
        /// </summary>
        public virtual void OnCompleted()
        {
            completedEvent.Set();
        }

        /// <summary>
        /// Logs the <see cref="Exception"/> of the fetched callback and sets the completion event.
        /// </summary>
        /// <param name="error"></param>
        public virtual void OnError(Exception error)
        {
            // The error is logged under a fixed tag and is not rethrown, so GetResultsAndEvents
            // returns normally after a failure, with whatever results and state arrived before it.
            RoyalConsoleLogger.Log("ReceiveMachineHealthCheckMockMethodResults", $"{error}");
            completedEvent.Set();
        }

        /// <summary>
        /// Fetches <see cref="CimInstance"/>(s) and <see cref="RequestStateEnum"/> results from the invoke call.
        /// <para>
        /// Using the <see cref="CimMethodResult"/> directly would result to explicitly checking for the underlying <see cref="CimInstance"/>.
        /// </para>
        /// </summary>
        /// <param name="cimBaseResult"></param>
        public virtual void OnNext(CimMethodResultBase cimBaseResult)
        {
            // Streamed output counts only when its parameter name is ResultValue, compared without
            // regard to case. Its item is cast to a CimInstance array, so a single instance or any
            // other type throws here.
            if (cimBaseResult is CimMethodStreamedResult streamedResult &&
                streamedResult.ParameterName.Equals("ResultValue", StringComparison.OrdinalIgnoreCase))
            {
                results.AddRange((CimInstance[])streamedResult.ItemValue);
            }
            // EventResult is read first and ResultValue second, so when both are present the
            // RequestState of ResultValue wins. If neither holds a RequestState property, the
            // state stays unchanged.
            if (cimBaseResult is CimMethodResult cimResult &&
                cimResult.OutParameters != null)
            {
                CimInstance result = null;
                CimMethodParameter parameterResult = null;
                parameterResult = cimResult.OutParameters["EventResult"];
                if (parameterResult != null)
                {
                    result = (CimInstance)parameterResult.Value;
                }
                parameterResult = cimResult.OutParameters["ResultValue"];
                if (parameterResult != null)
                {
                    result = (CimInstance)parameterResult.Value;
                }
                if (result != null)
                {
                    var stateValue = result.CimInstanceProperties["RequestState"];
                    if (stateValue != null)
                    {
                        requestState = (RequestStateEnum)stateValue.Value;
                    }
                }
            }
        }

        public void GetResultsAndEvents(out List<CimInstance> resultList, out RequestStateEnum taskStatus)
        {
            // Waits with no timeout, so this returns only after OnCompleted or OnError; the list
            // handed back is the awaiter's own list, not a copy.
            completedEvent.Wait();
            resultList = results;
            taskStatus = requestState;
        }

        public void Dispose()
        {
            // disposedValue makes a second Dispose call do nothing.
            if (!disposedValue)
            {
                completedEvent.Dispose();
                disposedValue = true;
            }
        }
    }

    internal class CimOperationCallbacks
    {
        private CimOperationCallbacks()
        {
        }

        public static void WriteMessage(uint messageType, string message)
        {
            Console.WriteLine("CIM message received");
            Console.WriteLine("Message type {0}: {1}", (object)messageType, message);
        }

        public static void WriteProgress(string activity, string currentOperation, string statusDescription, uint percentageComplete, uint secondsRemaining)
        {
            Console.WriteLine("CIM progress received");
            Console.WriteLine("{0} - {1}: {2}% ({3}s remaining)", new object[] { currentOperation, statusDescription, percentageComplete, secondsRemaining });
        }

        public static CimResponseType WriteError(CimInstance error)
        {
            Console.WriteLine("CIM error received");
            Console.WriteLine("Continuing the operation");
            // Returning Yes tells the operation to carry on after the reported error, which is
            // only announced on the console.
            return CimResponseType.Yes;
        }

        public static CimResponseType PromptUser(string message, CimPromptType promptType)
        {
            Console.WriteLine("CIM prompt received");
            RoyalConsoleLogger.Log("", message);
            // The prompt text is logged under an empty tag and answered Yes without waiting for a
            // user.
            return CimResponseType.Yes;
        }
    }
}

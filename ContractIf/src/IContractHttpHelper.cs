/*
 * Async POST of a request object to a URI, returning a reference-typed response.
 */
using System;
using System.Threading.Tasks;

namespace ContractIf
{
    public interface IContractHttpHelper
    {
        Task<TResponse> HttpPostAsync<TResponse, TRequest>(Uri uri, TRequest obj)
            where TResponse : class
            where TRequest : class;
    }
}

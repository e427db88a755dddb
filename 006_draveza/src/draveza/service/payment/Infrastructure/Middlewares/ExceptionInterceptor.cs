/*
 * Wraps each unary gRPC call the server handles, logging its start and end. On an exception it
 * logs the failure and answers with a fresh default reply instead of an error status. The reply
 * type is read from the return type of the continuation delegate. Only if no type argument can be
 * read there does the call fail, with an Internal status and HTTP 500.
 */
using Grpc.AspNetCore.Server;
using Grpc.Core;
using Grpc.Core.Interceptors;
using draveza.service.payment.Infrastructure.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Draveza.Services;

namespace draveza.service.payment.Infrastructure.Middlewares
{
    public class ExceptionInterceptor : Interceptor
    {
        private readonly ILogger<ExceptionInterceptor> _logger;
        public ExceptionInterceptor(ILogger<ExceptionInterceptor> logger)
        {
            _logger = logger;
        }

        // should be for all programmed errors
        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request,
            ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
        {
            TResponse response;
            try
            {
                _logger.LogRequestBegin(context.Method);
                response = await continuation(request, context);
                _logger.LogRequestEnd(context.Method);
            }
            catch (Exception e)
            {
                _logger.LogRequestError(context.Method);
                _logger.LogGenericError("ExceptionInterceptor - Error : ", e);
                
                // The handler returns Task<TResponse>, so its first type argument is the reply
                // type; for example, a handler returning Task<PaymentBoolMessage> yields
                // PaymentBoolMessage.
                var returnType = continuation.Method.ReturnType.GenericTypeArguments.FirstOrDefault();
                if (returnType != null)
                {
                    // The client then sees a successful call carrying this placeholder, so the
                    // failure shows only in the logs.
                    response = GetDefaultResponse(returnType) as TResponse;
                }
                else
                {
                    var httpContext = context.GetHttpContext();
                    httpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    throw new RpcException(new Status(StatusCode.Internal, $"{e}"));
                }
            }

            return response;
        }

        private static object GetDefaultResponse(Type returnType)
        {
            // This needs a public parameterless constructor; a type outside the three cases below
            // is returned as that constructor leaves it.
            var obj = Activator.CreateInstance(returnType);
            switch (obj)
            {
                case PaymentStringMessage message:
                    message.Data = string.Empty;
                    break;
                case PaymentBoolMessage message:
                    message.Data = false;
                    break;
                case PaymentDecimalMessage message:
                    message.Data = decimal.Zero;
                    break;
            }

            return obj;
        }
    }
}

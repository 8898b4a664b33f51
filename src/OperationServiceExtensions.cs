/*
 * Authenticates with the plugin user's PIN from settings and returns the resulting credentials,
 * logging a warning and rethrowing when the PIN is rejected.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using LormeDor.iiko.Front.Tariffing.Properties;
using System;

namespace LormeDor.iiko.Front.Tariffing
{
    internal static class OperationServiceExtensions
    {
        private static string _pin;

        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            // The PIN is reread from settings on each call, before the null check.
            _pin = Settings.Default.PluginUserPin;

            if (operationService == null)
                throw new ArgumentNullException("operationService");

            try
            {
                return operationService.AuthenticateByPin(_pin);
            }
            catch (AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                // Rethrows the original exception so callers still see the failure.
                throw;
            }
        }
    }
}

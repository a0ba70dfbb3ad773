/*
 * Lists the five states a service can report, including an error state.
 */
namespace SyviTix.Core.Services;

public enum ServiceStatus { Stopped, Starting, Running, Stopping, Error }

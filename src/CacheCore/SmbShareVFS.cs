/*
 * Imports SMB, JSON and access-control namespaces, and declares a void callback type for
 * string-based commands.
 */
using System.Security.AccessControl;
using System.Security.Principal;

using SMBLibrary;
using SMBLibrary.Server;
using SMBLibrary.Client;
using NTStatus = SMBLibrary.NTStatus;
using PelleNex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using user;

/// <summary>
/// A handler receives the identifier, command and parameter as three separate strings and returns
/// no value to the invoker.
/// </summary>
public delegate void ProxyCommandHandler(string CmdId, string Cmd, string Para);

/*
 * Pairs an unsigned return-code key with a command string that starts empty.
 */
using ReqRespDNClient;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace CalriTor
{
    class CallParam { public uint returnCodeKey; public string cmd = String.Empty; };
}

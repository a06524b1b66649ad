/*
 * Exercises the agent's stdin command loop end to end through a single AgentProcess that
 * IClassFixture shares across the whole class. Agent state therefore carries from one test to the
 * next, and no test here gets a licence accepted, so every check assumes an unlicensed agent. Each
 * test sends a command and then reads either its RESULT event or the payload of the closing ACK
 * through the helpers. The tests cover preflight, status, hardware id, refused licences, show
 * grace, the stage diagnostics and the error paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PptWinAgent;
using Xunit;

namespace PptWinAgent.Tests
{
    public sealed class CommandLoopTests : IClassFixture<AgentProcess>
    {
        private readonly AgentProcess _agent;

        public CommandLoopTests(AgentProcess agent)
        {
            _agent = agent;
        }

        private static Dictionary<string, object> Result(List<Dictionary<string, object>> events, string name)
        {
            // Single throws if the result event is missing or comes more than once, so the test
            // also checks that it arrives exactly once.
            var ev = events.Single(e => (string)e["event"] == name);
            return (Dictionary<string, object>)ev["payload"];
        }

        private static Dictionary<string, object> Ack(List<Dictionary<string, object>> events)
        {
            // The list from Send always ends with the ACK for the command, so its last entry is
            // the ACK.
            return (Dictionary<string, object>)events.Last()["payload"];
        }

        private static string ErrorCode(List<Dictionary<string, object>> events)
        {
            var ack = Ack(events);
            Assert.False((bool)ack["ok"]);
            // A failed ACK carries ok false and an error object, whose code is returned.
            return (string)((Dictionary<string, object>)ack["error"])["code"];
        }

        [Fact]
        public void PreflightReportsScreensAndPowerPoint()
        {
            var events = _agent.Send("PREFLIGHT");
            var info = Result(events, "PREFLIGHT_RESULT");
            Assert.True((bool)Ack(events)["ok"]);
            // The PowerPoint stand-in sits beside the agent in the test output.
            Assert.True((bool)info["comAvailable"]);
            Assert.Equal("16.0", info["officeVersion"]);
            Assert.Equal(1, Convert.ToInt32(info["powerPointProcessCount"]));
            Assert.False((bool)info["wpsDetected"]);
            var screens = (IList)info["screens"];
            Assert.NotEmpty(screens);
            Assert.True((bool)((Dictionary<string, object>)screens[0])["primary"]);
        }

        [Fact]
        public void StatusWithoutLicenceIsIdleAndUnauthorized()
        {
            var status = Result(_agent.Send("STATUS"), "STATUS_RESULT");
            Assert.False((bool)status["showing"]);
            Assert.False((bool)status["authorized"]);
            // Without a licence no grace period runs, so the deadline reads 0.
            Assert.Equal(0, Convert.ToInt64(status["graceDeadlineMs"]));
        }

        [Fact]
        public void HardwareIdKeepsMachineHashAndRefreshesNonce()
        {
            var first = Result(_agent.Send("GET_HARDWARE_ID", new { refreshNonce = true }), "GET_HARDWARE_ID_RESULT");
            var second = Result(_agent.Send("GET_HARDWARE_ID", new { refreshNonce = true }), "GET_HARDWARE_ID_RESULT");
            // The hash must be 64 lowercase hex characters and must stay the same across calls,
            // while the nonce must change whenever refreshNonce is set.
            Assert.Matches("^[0-9a-f]{64}$", (string)first["MachineHash"]);
            Assert.Equal(first["MachineHash"], second["MachineHash"]);
            Assert.Equal(4, ((IList)first["Components"]).Count);
            Assert.NotEqual(first["Nonce"], second["Nonce"]);
        }

        [Theory]
        [InlineData("not-a-licence", "INVALID_FORMAT")]
        [InlineData("e30.AAAA", "INVALID_SIGNATURE_LENGTH")]
        public void MalformedLicenceIsRefused(string licence, string reason)
        {
            var result = Result(_agent.Send("APPLY_LICENSE", new { license = licence, nonce = "n" }), "APPLY_LICENSE_RESULT");
            Assert.False((bool)result["Authorized"]);
            Assert.Equal(reason, result["Reason"]);
        }

        [Fact]
        public void WellFormedLicenceWithBadSignatureIsRefused()
        {
            // Both halves are base64 with the trailing '=' removed. A 64-byte signature passes the
            // length check, so the refusal has to come from signature verification.
            string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"kid\":\"k1\",\"nonce\":\"n\"}")).TrimEnd('=');
            string signature = Convert.ToBase64String(new byte[64]).TrimEnd('=');
            var result = Result(_agent.Send("APPLY_LICENSE", new { license = payload + "." + signature, nonce = "n" }), "APPLY_LICENSE_RESULT");
            Assert.False((bool)result["Authorized"]);
            Assert.Equal("SIGNATURE_INVALID", result["Reason"]);
            // A refused licence leaves the agent unauthorized.
            Assert.False((bool)Result(_agent.Send("STATUS"), "STATUS_RESULT")["authorized"]);
        }

        [Fact]
        public void ShowGraceNeedsALicence()
        {
            // Without a licence, a request to start grace is answered with inactive and a zero
            // deadline.
            var result = Result(_agent.Send("SET_SHOW_GRACE", new { active = true, reason = "PENDING_REVOKE" }), "SET_SHOW_GRACE_RESULT");
            Assert.False((bool)result["active"]);
            Assert.Equal(0, Convert.ToInt64(result["graceDeadlineMs"]));
        }

        [Fact]
        public void StageLayerDiagWithoutShowReadsTheHandles()
        {
            // With no show running, the backdrop handle given is echoed back, and the PowerPoint
            // window counts as neither alive nor above the backdrop.
            var diag = Result(_agent.Send("GET_STAGE_LAYER_DIAG", new { backdropHwnd = 7001, hudHwnd = 7002 }), "GET_STAGE_LAYER_DIAG_RESULT");
            Assert.False((bool)diag["showing"]);
            Assert.Equal(7001L, Convert.ToInt64(diag["backdropHwnd"]));
            Assert.True((bool)diag["backdropAlive"]);
            Assert.False((bool)diag["showAlive"]);
            Assert.False((bool)diag["pptAboveBackdrop"]);
        }

        [Fact]
        public void NextWithoutShowFails()
        {
            Assert.Equal("SHOW_NOT_RUNNING", ErrorCode(_agent.Send("NEXT")));
        }

        [Fact]
        public void UnknownCommandFails()
        {
            Assert.Equal("UNKNOWN_COMMAND", ErrorCode(_agent.Send("NO_SUCH_COMMAND")));
        }

        [Fact]
        public void BadLineAnswersBadRequestAndTheLoopGoesOn()
        {
            // The empty line produces no event, so the first event read is the ERROR for the
            // non-JSON line, which carries that line as its detail.
            _agent.SendLine("");
            _agent.SendLine("this is not json");
            var error = _agent.Next();
            Assert.Equal("ERROR", error["event"]);
            var payload = (Dictionary<string, object>)error["payload"];
            Assert.Equal("BAD_REQUEST", payload["code"]);
            Assert.Equal("this is not json", payload["detail"]);
            // The loop survives bad input: a later STATUS still receives an ok ACK.
            Assert.True((bool)Ack(_agent.Send("STATUS"))["ok"]);
        }

        [Fact]
        public void OpenAndShowWithoutLicenceIsRefused()
        {
            // An empty temp file is enough here, because the command is refused for the missing
            // licence and no show starts.
            string deck = System.IO.Path.GetTempFileName();
            Assert.Equal("LICENSE_REQUIRED", ErrorCode(_agent.Send("OPEN_AND_SHOW", new { filePath = deck })));
            Assert.False((bool)Result(_agent.Send("STATUS"), "STATUS_RESULT")["showing"]);
        }
    }
}

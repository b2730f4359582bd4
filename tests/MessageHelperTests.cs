/*
 * Checks that MessageHelper.Parse turns XML reply and message strings into ServerEvent values
 * carrying an EventCode, a request id where the XML has a reqid element, and a typed Data payload,
 * and that ParseStartInfo reads a start element into StartupArgs. Each test builds its XML inline,
 * parses it and compares the event code and payload, so no state is shared between tests.
 * Malformed input is expected to come back from Parse as an error event, while ParseStartInfo is
 * expected to throw.
 */
using System;
using System.Collections.Generic;
using uZone;
using Xunit;

public class MessageHelperTests {
    [Fact]
    public void EachReplyGivesItsEventCodeAndData() {
        // This reply has no reqid, and the text of the registered id element becomes Data as a
        // plain string.
        ServerEvent registered = MessageHelper.Parse("<reply><registered><id>1.2.0</id></registered></reply>");
        Assert.Equal(EventCode.UzoneConnected, registered.Event);
        Assert.Equal("1.2.0", registered.Data);

        // The child element names of available_types become the list of type names in document
        // order, and reqid 3 is read into RequestId.
        ServerEvent types = MessageHelper.Parse("<reply><reqid>3</reqid><available_types><pong/><chess/></available_types></reply>");
        Assert.Equal(EventCode.UzoneInstanceTypeList, types.Event);
        Assert.Equal(3, types.RequestId);
        Assert.Equal(new List<string> { "pong", "chess" }, types.Data);

        // The second node has empty games and instances elements, so the asserts below expect
        // empty, non-null lists for both.
        ServerEvent nodes = MessageHelper.Parse("<reply><reqid>4</reqid><node_list>"
            + "<node><id>0.1.0</id><hostname>alpha</hostname><host>127.0.0.1</host><games><pong/><chess/></games>"
            + "<instances><id>0.1.0:0.1.0</id></instances></node>"
            + "<node><id>0.2.0</id><hostname>beta</hostname><host>127.0.0.2</host><games></games><instances></instances></node>"
            + "</node_list></reply>");
        Assert.Equal(EventCode.UzoneNodeList, nodes.Event);
        List<Node> nodeList = Assert.IsType<List<Node>>(nodes.Data);
        Assert.Equal(2, nodeList.Count);
        // The node's host element is read into the ip field.
        Assert.Equal(("0.1.0", "alpha", "127.0.0.1"), (nodeList[0].id, nodeList[0].hostname, nodeList[0].ip));
        Assert.Equal(new List<string> { "pong", "chess" }, nodeList[0].instanceTypes);
        Assert.Equal(new List<string> { "0.1.0:0.1.0" }, nodeList[0].instances);
        Assert.Equal("0.2.0", nodeList[1].id);
        Assert.Empty(nodeList[1].instanceTypes);
        Assert.Empty(nodeList[1].instances);

        const string instance = "<instance><id>0.1.0:0.7.0</id><node>0.1.0</node><type>pong</type><ip>127.0.0.1</ip><port>7100</port></instance>";
        // The same instance element appears twice, and the count of 2 shows duplicates are kept as
        // separate entries.
        ServerEvent instances = MessageHelper.Parse($"<reply><reqid>5</reqid><instance_list>{instance}{instance}</instance_list></reply>");
        Assert.Equal(EventCode.UzoneInstanceList, instances.Event);
        List<GameInstance> instanceList = Assert.IsType<List<GameInstance>>(instances.Data);
        Assert.Equal(2, instanceList.Count);
        // The port text 7100 is expected as an int.
        Assert.Equal(("0.1.0:0.7.0", "0.1.0", "pong", "127.0.0.1", 7100),
            (instanceList[0].id, instanceList[0].nodeID, instanceList[0].type, instanceList[0].ip, instanceList[0].port));

        ServerEvent started = MessageHelper.Parse($"<reply><reqid>6</reqid><started>{instance}</started></reply>");
        Assert.Equal(EventCode.UzoneInstanceStarted, started.Event);
        // For a started reply, reqid 6 is copied onto the GameInstance's own requestId.
        Assert.Equal(6, Assert.IsType<GameInstance>(started.Data).requestId);

        ServerEvent stopped = MessageHelper.Parse("<reply><reqid>7</reqid><stopped><id>0.1.0:0.7.0</id></stopped></reply>");
        Assert.Equal(EventCode.UzoneInstanceStopped, stopped.Event);
        Assert.Equal("0.1.0:0.7.0", stopped.Data);
    }

    /// <summary>
    /// Any error text outside the five known names maps to UnknownError, as SomethingElse shows.
    /// </summary>
    [Theory]
    [InlineData("InstanceStartFailed", ErrorCode.InstanceStartFailed)]
    [InlineData("NodeNotAvailable", ErrorCode.NodeNotAvailable)]
    [InlineData("NoPortAvailable", ErrorCode.NoPortAvailable)]
    [InlineData("GameNotAvailable", ErrorCode.GameNotAvailable)]
    [InlineData("BadInstanceIdFormat", ErrorCode.BadInstanceIdFormat)]
    [InlineData("SomethingElse", ErrorCode.UnknownError)]
    public void EachErrorTextGivesItsErrorCode(string text, ErrorCode code) {
        ServerEvent error = MessageHelper.Parse($"<reply><reqid>2</reqid><error>{text}</error></reply>");
        Assert.Equal(EventCode.UzoneError, error.Event);
        Assert.Equal(2, error.RequestId);
        // Data holds the ErrorCode enum value, not the error text.
        Assert.Equal(code, error.Data);
    }

    [Fact]
    public void MessagesFromTheNodeRegisterAndTerminate() {
        // Here reqid follows the registered element, so it is read regardless of its position
        // among the children.
        ServerEvent registered = MessageHelper.Parse("<message><registered>0.1.0:0.7.0</registered><reqid>4</reqid></message>");
        Assert.Equal((EventCode.UzoneConnected, "0.1.0:0.7.0", 4), (registered.Event, registered.Data, registered.RequestId));
        Assert.Equal(EventCode.UzoneTerminate, MessageHelper.Parse("<message><terminate/></message>").Event);
    }

    [Fact]
    public void MalformedMessagesGiveBadHeaderOrBody() {
        // A root other than reply or message gives BadMessageHeader.
        ServerEvent noRoot = MessageHelper.Parse("<answer><registered/></answer>");
        Assert.Equal((EventCode.UzoneError, ErrorCode.BadMessageHeader), (noRoot.Event, noRoot.Data));
        // The id element is never closed, so the XML is not well formed, and Parse is expected to
        // report BadMessageBody rather than throw.
        ServerEvent broken = MessageHelper.Parse("<reply><stopped><id>0.1.0:0.7.0</stopped></reply>");
        Assert.Equal((EventCode.UzoneError, ErrorCode.BadMessageBody), (broken.Event, broken.Data));
        ServerEvent unknownTag = MessageHelper.Parse("<reply><unknown/></reply>");
        Assert.Equal((EventCode.UzoneError, ErrorCode.BadMessageBody), (unknownTag.Event, unknownTag.Data));
    }

    [Fact]
    public void StartLineGivesInstancePortsAndRequest() {
        StartupArgs args = MessageHelper.ParseStartInfo(
            "<start><id>0.1.0:0.7.0</id><port>7001</port><external_port>7100</external_port><reqid>9</reqid></start>");
        // The port element maps to NodePort and external_port maps to ExternalPort.
        Assert.Equal(("0.1.0:0.7.0", 7001, 7100, 9), (args.Id, args.NodePort, args.ExternalPort, args.ReqId));
        // A root other than start raises ArgumentException, unlike Parse, which reports failures
        // as error events.
        Assert.Throws<ArgumentException>(() => MessageHelper.ParseStartInfo("<begin/>"));
    }
}

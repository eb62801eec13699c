/*
 * Checks RobotContactMonitor.ParseConfig on one configuration of probes, bodies and a further
 * section, including which entries it keeps and how it reads a body's matrix, and that the
 * signature it computes changes with a probe's position.
 */
using System.Text.Json.Nodes;
using App;
using Xunit;
using M = Resources.Messages;

public class RobotContactMonitorTests
{
    // Parsed from text, as the hub hands it on.
    static JsonObject Config(double probeX) => JsonNode.Parse(new JsonObject
    {
        [M.je()] = new JsonArray
        {
            new JsonObject { [M.jG()] = "p", [M.jF()] = new JsonArray(probeX, 0, 0), [M.jf()] = 0.1 },
            new JsonObject { [M.jG()] = "big", [M.jF()] = new JsonArray(0, 0, 0), [M.jf()] = 1 },
            new JsonObject { [M.jG()] = "short", [M.jF()] = new JsonArray(0, 0), [M.jf()] = 0.1 },
        },
        [M.jg()] = new JsonArray
        {
            new JsonObject
            {
                // These 16 numbers form a column-major 4×4 matrix: the rotation sits in the first
                // three columns and the translation 10, 11, 12 in the fourth.
                [M.jG()] = "box",
                [M.jH()] = new JsonArray(1, 2, 3, 0, 4, 5, 6, 0, 7, 8, 9, 0, 10, 11, 12, 1),
                [M.jh()] = new JsonArray(0, 0, 0), [M.jI()] = new JsonArray(1, 1, 1), [M.ji()] = 5,
            },
            new JsonObject { [M.jH()] = new JsonArray(1, 2, 3), [M.jh()] = new JsonArray(0, 0, 0), [M.jI()] = new JsonArray(1, 1, 1) },
        },
        [M.fi()] = new JsonObject { [M.cn()] = false, [M.jf()] = 2000 },
    }.ToJsonString())!.AsObject();

    [Fact]
    public void TheForceConfigKeepsValidShapesAndItsSignatureFollowsThePositions()
    {
        var cfg = RobotContactMonitor.ParseConfig(Config(0.25));
        // Of the three probes only p is kept; short, for one, has two coordinates instead of
        // three.
        Assert.Equal("p", Assert.Single(cfg.Probes).Key);
        var body = Assert.Single(cfg.Bodies);
        // The second body's matrix has 3 numbers, so it is dropped. For the first, reading column
        // by column gives the row-major rotation 1, 4, 7, 2, 5, 8, 3, 6, 9.
        Assert.Equal([1, 4, 7, 2, 5, 8, 3, 6, 9], body.Rot);
        Assert.Equal([10, 11, 12], body.Translation);
        // A stiffness of 5 in the input becomes 5000.
        Assert.Equal(5000, body.Stiffness);
        Assert.Equal(60, body.Damping);
        Assert.False(cfg.TcpProbe);
        Assert.Equal(0.5, cfg.TcpRadius);
        Assert.Equal(new double[6], cfg.Hand);

        Assert.Equal(cfg.Sig, RobotContactMonitor.ParseConfig(Config(0.25)).Sig);
        // Parsing the same input again gives the same signature, while moving the probe by
        // 0.0000001 in x changes it.
        Assert.NotEqual(cfg.Sig, RobotContactMonitor.ParseConfig(Config(0.2500001)).Sig);
    }
}

// Stand-in for a robot controller: the program documents it starts with, shaped as the program's ProgramBuilder
// and SceneConverter read them (a main sequence, variables, the installation's tool frames, motion profiles,
// safety scene and label groups), with the name, description and source that the URCap service reads. Keys and
// kinds are the program's string-table members, but for those three, which that service names itself.
using System.Text.Json.Nodes;
using M = Resources.Messages;

namespace RobotController;

static class ProgramFiles
{
    public static JsonObject Create(string name) => new()
    {
        ["name"] = name,
        ["program"] = new JsonObject
        {
            ["header"] = new JsonObject { ["description"] = name + "-description" },
            ["meta"] = new JsonObject { ["source"] = name + "-source" },
        },
        [M.hC()] = new JsonObject
        {
            [M.kp()] = new JsonObject
            {
                [M.kQ()] = new JsonArray(new JsonObject
                {
                    [M.kq()] = new JsonObject { [M.ab()] = M.lm(), [M.kT()] = new JsonObject() },
                    [M.kw()] = name + "-main",
                    [M.kQ()] = new JsonArray(),
                }),
                [M.kq()] = new JsonObject
                {
                    [M.kT()] = new JsonObject { [M.Lg()] = new JsonObject { [M.LH()] = new JsonArray(), [M.Lh()] = new JsonArray(), [M.LI()] = new JsonArray() } },
                },
            },
            [M.hc()] = new JsonObject { [M.lJ()] = 0, [M.lj()] = 0 },
        },
        [M.Hy()] = new JsonObject
        {
            [M.Yc()] = new JsonObject { [M.Bu()] = name + "-installation" },
            [M.HZ()] = new JsonObject
            {
                [M.kX()] = new JsonObject
                {
                    [M.kx()] = new JsonObject
                    {
                        [M.kZ()] = new JsonObject { [M.kz()] = "tcp-gripper" },
                        [M.LA()] = new JsonArray(new JsonObject
                        {
                            [M.Bu()] = "tools",
                            [M.La()] = new JsonArray(Tcp("tcp-flange", "flange", 0), Tcp("tcp-gripper", "gripper", 150)),
                        }),
                    },
                    [M.LD()] = new JsonObject
                    {
                        [M.Ld()] = new JsonObject
                        {
                            [M.fE()] = new JsonArray(new JsonObject { [M.xz()] = true, [M.LE()] = new JsonObject { [M.Bu()] = "joint-normal" }, [M.kT()] = new JsonObject() }),
                            [M.Lf()] = new JsonArray(),
                        },
                    },
                },
                [M.Hz()] = new JsonObject
                {
                    [M.nQ()] = name + "-cell",
                    [M.hA()] = Scene(),
                },
                [M.og()] = new JsonObject
                {
                    [M.oH()] = new JsonObject
                    {
                        [M.kT()] = new JsonObject
                        {
                            [M.oh()] = new JsonObject
                            {
                                [M.oI()] = new JsonObject
                                {
                                    ["inputs"] = new JsonObject { ["in0"] = "part present", ["in1"] = "" },
                                    ["tool" + M.oi()] = new JsonObject { ["out0"] = "gripper closed", ["count"] = 3 },
                                },
                            },
                        },
                    },
                },
            },
        },
    };

    static JsonObject Tcp(string id, string name, double z) => new()
    {
        [M.Fe()] = id,
        [M.Bu()] = name,
        [M.gP()] = 0,
        [M.kB()] = 0,
        [M.kb()] = new JsonObject { [M.Dd()] = z, [M.kd()] = M.kE() },
        [M.kC()] = 0,
        [M.kc()] = 0,
        [M.kD()] = 0,
    };

    // The safety scene: two joint limit sets, reduced limits, planes of each kind the converter tells apart
    // (written with the same kind members it looks for), a tool output and a light.
    static JsonObject Scene() => new()
    {
        [M.Ox()] = new JsonObject { [M.ns()] = 3.14, [M.nt()] = 1.5 },
        [M.OY()] = new JsonObject { [M.ns()] = 2.5 },
        [M.Fk()] = new JsonObject
        {
            [M.OL()] = new JsonObject { [M.ok()] = 100 },
            [M.OM()] = new JsonObject { [M.ok()] = 255, [M.oL()] = 255 },
        },
        [M.Oy()] = new JsonObject
        {
            [M.OK()] = new JsonArray(
                Plane("floor", M.nL(), 0, 0, -0.05),
                Plane("wall", M.OE(), 0.6, 0, 0),
                Plane("fence", M.Oe(), 0, 0.7, 0),
                Plane("cone", M.nM(), 0, 0, 0.9),
                Plane("unused", M.Ob(), 1, 1, 1),
                Plane("off", M.cm(), 1, 1, 1)),
            [M.oc()] = new JsonArray(new JsonObject
            {
                [M.nM()] = M.nL(),
                [M.Bu()] = "gripper",
                [M.oD()] = new JsonObject { [M.od()] = Vector(0, 0, 0.15, 0.05), [M.oE()] = Vector(0, 0, 0, 0) },
            }),
        },
        [M.oe()] = new JsonObject
        {
            [M.oe()] = new JsonArray(new JsonObject
            {
                [M.Bu()] = "lamp",
                [M.oF()] = 0.8,
                [M.of()] = 1,
                [M.oG()] = new JsonObject { [M.gP()] = 0.5, [M.kB()] = 0.5, [M.kb()] = 1.2 },
            }),
        },
    };

    static JsonObject Plane(string name, string kind, double x, double y, double z) => new()
    {
        [M.OZ()] = kind,
        [M.Bu()] = name,
        [M.Oz()] = new JsonObject { [M.oA()] = true, [M.oB()] = Vector(x, y, z, 0.01), [M.ob()] = Vector(x, y, z, 0.02), [M.oC()] = Vector(0, 0, 0, 0) },
    };

    static JsonObject Vector(double x, double y, double z, double size) => new()
    {
        [M.oj()] = new JsonObject { [M.gP()] = x, [M.kB()] = y, [M.kb()] = z },
        [M.oK()] = size,
    };
}

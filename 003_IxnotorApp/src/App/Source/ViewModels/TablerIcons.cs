// Icon path data from the npm package @tabler/icons 3.54.0 (https://tabler.io/icons), MIT licence.
// Copyright (c) 2020-2026 Paweł Kuna. Only the icons the app uses; "-filled" names come from the filled set.
namespace Ixnotor.App.ViewModels;

/// <summary>Tabler icons by name: each one's SVG paths on a 24×24 grid, stroked (outline) or filled.</summary>
public static class TablerIcons
{
    public static IReadOnlyDictionary<string, (string Data, bool Filled)[]> All { get; } = new Dictionary<string, (string Data, bool Filled)[]>
    {
        ["adjustments-horizontal"] = [("M12 6a2 2 0 1 0 4 0a2 2 0 1 0 -4 0", false), ("M4 6l8 0", false), ("M16 6l4 0", false), ("M6 12a2 2 0 1 0 4 0a2 2 0 1 0 -4 0", false), ("M4 12l2 0", false), ("M10 12l10 0", false), ("M15 18a2 2 0 1 0 4 0a2 2 0 1 0 -4 0", false), ("M4 18l11 0", false), ("M19 18l1 0", false)],
        ["alert-triangle"] = [("M12 9v4", false), ("M10.363 3.591l-8.106 13.534a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636 -2.87l-8.106 -13.536a1.914 1.914 0 0 0 -3.274 0", false), ("M12 16h.01", false)],
        ["alert-triangle-filled"] = [("M12 1.67c.955 0 1.845 .467 2.39 1.247l.105 .16l8.114 13.548a2.914 2.914 0 0 1 -2.307 4.363l-.195 .008h-16.225a2.914 2.914 0 0 1 -2.582 -4.2l.099 -.185l8.11 -13.538a2.914 2.914 0 0 1 2.491 -1.403zm.01 13.33l-.127 .007a1 1 0 0 0 0 1.986l.117 .007l.127 -.007a1 1 0 0 0 0 -1.986l-.117 -.007zm-.01 -7a1 1 0 0 0 -.993 .883l-.007 .117v4l.007 .117a1 1 0 0 0 1.986 0l.007 -.117v-4l-.007 -.117a1 1 0 0 0 -.993 -.883z", true)],
        ["archive"] = [("M3 6a2 2 0 0 1 2 -2h14a2 2 0 0 1 2 2a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2", false), ("M5 8v10a2 2 0 0 0 2 2h10a2 2 0 0 0 2 -2v-10", false), ("M10 12l4 0", false)],
        ["arrow-back-up"] = [("M9 14l-4 -4l4 -4", false), ("M5 10h11a4 4 0 1 1 0 8h-1", false)],
        ["bolt"] = [("M13 3l0 7l6 0l-8 11l0 -7l-6 0l8 -11", false)],
        ["calendar"] = [("M4 7a2 2 0 0 1 2 -2h12a2 2 0 0 1 2 2v12a2 2 0 0 1 -2 2h-12a2 2 0 0 1 -2 -2v-12", false), ("M16 3v4", false), ("M8 3v4", false), ("M4 11h16", false)],
        ["check"] = [("M5 12l5 5l10 -10", false)],
        ["chevron-down"] = [("M6 9l6 6l6 -6", false)],
        ["chevron-left"] = [("M15 6l-6 6l6 6", false)],
        ["chevron-right"] = [("M9 6l6 6l-6 6", false)],
        ["chevron-up"] = [("M6 15l6 -6l6 6", false)],
        ["circle-arrow-down"] = [("M3 12a9 9 0 1 0 18 0a9 9 0 0 0 -18 0", false), ("M8 12l4 4", false), ("M12 8v8", false), ("M16 12l-4 4", false)],
        ["circle-check-filled"] = [("M17 3.34a10 10 0 1 1 -14.995 8.984l-.005 -.324l.005 -.324a10 10 0 0 1 14.995 -8.336zm-1.293 5.953a1 1 0 0 0 -1.32 -.083l-.094 .083l-3.293 3.292l-1.293 -1.292l-.094 -.083a1 1 0 0 0 -1.403 1.403l.083 .094l2 2l.094 .083a1 1 0 0 0 1.226 0l.094 -.083l4 -4l.083 -.094a1 1 0 0 0 -.083 -1.32z", true)],
        ["clock"] = [("M3 12a9 9 0 1 0 18 0a9 9 0 0 0 -18 0", false), ("M12 7v5l3 3", false)],
        ["copy"] = [("M7 9.667a2.667 2.667 0 0 1 2.667 -2.667h8.666a2.667 2.667 0 0 1 2.667 2.667v8.666a2.667 2.667 0 0 1 -2.667 2.667h-8.666a2.667 2.667 0 0 1 -2.667 -2.667l0 -8.666", false), ("M4.012 16.737a2.005 2.005 0 0 1 -1.012 -1.737v-10c0 -1.1 .9 -2 2 -2h10c.75 0 1.158 .385 1.5 1", false)],
        ["device-laptop"] = [("M3 19l18 0", false), ("M5 7a1 1 0 0 1 1 -1h12a1 1 0 0 1 1 1v8a1 1 0 0 1 -1 1h-12a1 1 0 0 1 -1 -1l0 -8", false)],
        ["dots"] = [("M4 12a1 1 0 1 0 2 0a1 1 0 1 0 -2 0", false), ("M11 12a1 1 0 1 0 2 0a1 1 0 1 0 -2 0", false), ("M18 12a1 1 0 1 0 2 0a1 1 0 1 0 -2 0", false)],
        ["file"] = [("M14 3v4a1 1 0 0 0 1 1h4", false), ("M17 21h-10a2 2 0 0 1 -2 -2v-14a2 2 0 0 1 2 -2h7l5 5v11a2 2 0 0 1 -2 2", false)],
        ["file-text"] = [("M14 3v4a1 1 0 0 0 1 1h4", false), ("M17 21h-10a2 2 0 0 1 -2 -2v-14a2 2 0 0 1 2 -2h7l5 5v11a2 2 0 0 1 -2 2", false), ("M9 9l1 0", false), ("M9 13l6 0", false), ("M9 17l6 0", false)],
        ["file-type-pdf"] = [("M14 3v4a1 1 0 0 0 1 1h4", false), ("M5 12v-7a2 2 0 0 1 2 -2h7l5 5v4", false), ("M5 18h1.5a1.5 1.5 0 0 0 0 -3h-1.5v6", false), ("M17 18h2", false), ("M20 15h-3v6", false), ("M11 15v6h1a2 2 0 0 0 2 -2v-2a2 2 0 0 0 -2 -2h-1", false)],
        ["file-zip"] = [("M6 20.735a2 2 0 0 1 -1 -1.735v-14a2 2 0 0 1 2 -2h7l5 5v11a2 2 0 0 1 -2 2h-1", false), ("M11 17a2 2 0 0 1 2 2v2a1 1 0 0 1 -1 1h-2a1 1 0 0 1 -1 -1v-2a2 2 0 0 1 2 -2", false), ("M11 5l-1 0", false), ("M13 7l-1 0", false), ("M11 9l-1 0", false), ("M13 11l-1 0", false), ("M11 13l-1 0", false), ("M13 15l-1 0", false)],
        ["folder"] = [("M5 4h4l3 3h7a2 2 0 0 1 2 2v8a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-11a2 2 0 0 1 2 -2", false)],
        ["folder-minus"] = [("M12 19h-7a2 2 0 0 1 -2 -2v-11a2 2 0 0 1 2 -2h4l3 3h7a2 2 0 0 1 2 2v6", false), ("M16 19h6", false)],
        ["folder-question"] = [("M15 19h-10a2 2 0 0 1 -2 -2v-11a2 2 0 0 1 2 -2h4l3 3h7a2 2 0 0 1 2 2v2.5", false), ("M19 22v.01", false), ("M19 19a2.003 2.003 0 0 0 .914 -3.782a1.98 1.98 0 0 0 -2.414 .483", false)],
        ["hourglass"] = [("M6.5 7h11", false), ("M6.5 17h11", false), ("M6 20v-2a6 6 0 1 1 12 0v2a1 1 0 0 1 -1 1h-10a1 1 0 0 1 -1 -1", false), ("M6 4v2a6 6 0 1 0 12 0v-2a1 1 0 0 0 -1 -1h-10a1 1 0 0 0 -1 1", false)],
        ["hourglass-off"] = [("M18 18v2a1 1 0 0 1 -1 1h-10a1 1 0 0 1 -1 -1v-2a6 6 0 0 1 6 -6", false), ("M6 6a6 6 0 0 0 6 6m3.13 -.88a6 6 0 0 0 2.87 -5.12v-2a1 1 0 0 0 -1 -1h-10", false), ("M3 3l18 18", false)],
        ["info-circle"] = [("M3 12a9 9 0 1 0 18 0a9 9 0 0 0 -18 0", false), ("M12 9h.01", false), ("M11 12h1v4h1", false)],
        ["key"] = [("M16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1 -4.069 0l-.301 -.301l-6.558 6.558a2 2 0 0 1 -1.239 .578l-.175 .008h-1.172a1 1 0 0 1 -.993 -.883l-.007 -.117v-1.172a2 2 0 0 1 .467 -1.284l.119 -.13l.414 -.414h2v-2h2v-2l2.144 -2.144l-.301 -.301a2.877 2.877 0 0 1 0 -4.069l2.643 -2.643a2.877 2.877 0 0 1 4.069 0", false), ("M15 9h.01", false)],
        ["layout-bottombar"] = [("M4 6a2 2 0 0 1 2 -2h12a2 2 0 0 1 2 2v12a2 2 0 0 1 -2 2h-12a2 2 0 0 1 -2 -2l0 -12", false), ("M4 15l16 0", false)],
        ["lock"] = [("M5 13a2 2 0 0 1 2 -2h10a2 2 0 0 1 2 2v6a2 2 0 0 1 -2 2h-10a2 2 0 0 1 -2 -2v-6", false), ("M11 16a1 1 0 1 0 2 0a1 1 0 0 0 -2 0", false), ("M8 11v-4a4 4 0 1 1 8 0v4", false)],
        ["movie"] = [("M4 6a2 2 0 0 1 2 -2h12a2 2 0 0 1 2 2v12a2 2 0 0 1 -2 2h-12a2 2 0 0 1 -2 -2l0 -12", false), ("M8 4l0 16", false), ("M16 4l0 16", false), ("M4 8l4 0", false), ("M4 16l4 0", false), ("M4 12l16 0", false), ("M16 8l4 0", false), ("M16 16l4 0", false)],
        ["music"] = [("M3 17a3 3 0 1 0 6 0a3 3 0 0 0 -6 0", false), ("M13 17a3 3 0 1 0 6 0a3 3 0 0 0 -6 0", false), ("M9 17v-13h10v13", false), ("M9 8h10", false)],
        ["package"] = [("M12 3l8 4.5l0 9l-8 4.5l-8 -4.5l0 -9l8 -4.5", false), ("M12 12l8 -4.5", false), ("M12 12l0 9", false), ("M12 12l-8 -4.5", false), ("M16 5.25l-8 4.5", false)],
        ["photo"] = [("M15 8h.01", false), ("M3 6a3 3 0 0 1 3 -3h12a3 3 0 0 1 3 3v12a3 3 0 0 1 -3 3h-12a3 3 0 0 1 -3 -3v-12", false), ("M3 16l5 -5c.928 -.893 2.072 -.893 3 0l5 5", false), ("M14 14l1 -1c.928 -.893 2.072 -.893 3 0l3 3", false)],
        ["player-pause"] = [("M6 6a1 1 0 0 1 1 -1h2a1 1 0 0 1 1 1v12a1 1 0 0 1 -1 1h-2a1 1 0 0 1 -1 -1l0 -12", false), ("M14 6a1 1 0 0 1 1 -1h2a1 1 0 0 1 1 1v12a1 1 0 0 1 -1 1h-2a1 1 0 0 1 -1 -1l0 -12", false)],
        ["player-play"] = [("M7 4v16l13 -8l-13 -8", false)],
        ["player-record"] = [("M5 12a7 7 0 1 0 14 0a7 7 0 1 0 -14 0", false)],
        ["plus"] = [("M12 5l0 14", false), ("M5 12l14 0", false)],
        ["power"] = [("M7 6a7.75 7.75 0 1 0 10 0", false), ("M12 4l0 8", false)],
        ["screenshot"] = [("M7 19a2 2 0 0 1 -2 -2", false), ("M5 13v-2", false), ("M5 7a2 2 0 0 1 2 -2", false), ("M11 5h2", false), ("M17 5a2 2 0 0 1 2 2", false), ("M19 11v2", false), ("M19 17v4", false), ("M21 19h-4", false), ("M13 19h-2", false)],
        ["search"] = [("M3 10a7 7 0 1 0 14 0a7 7 0 1 0 -14 0", false), ("M21 21l-6 -6", false)],
        ["selector"] = [("M8 9l4 -4l4 4", false), ("M16 15l-4 4l-4 -4", false)],
        ["shield-half-filled"] = [("M11.998 2l.032 .002l.086 .005a1 1 0 0 1 .342 .104l.105 .062l.097 .076l.016 .015l.247 .21a11 11 0 0 0 7.189 2.537l.342 -.01a1 1 0 0 1 1.005 .717a13 13 0 0 1 -9.208 16.25a1 1 0 0 1 -.502 0a13 13 0 0 1 -9.209 -16.25a1 1 0 0 1 1.005 -.717a11 11 0 0 0 7.791 -2.75l.046 -.036l.053 -.041a1 1 0 0 1 .217 -.112l.075 -.023l.036 -.01a1 1 0 0 1 .12 -.022l.086 -.005zm.002 2.296l-.176 .135a13 13 0 0 1 -7.288 2.572l-.264 .006l-.064 .31a11 11 0 0 0 1.064 7.175l.17 .314a11 11 0 0 0 6.49 5.136l.068 .019z", true)],
        ["sparkles"] = [("M16 18a2 2 0 0 1 2 2a2 2 0 0 1 2 -2a2 2 0 0 1 -2 -2a2 2 0 0 1 -2 2m0 -12a2 2 0 0 1 2 2a2 2 0 0 1 2 -2a2 2 0 0 1 -2 -2a2 2 0 0 1 -2 2m-7 12a6 6 0 0 1 6 -6a6 6 0 0 1 -6 -6a6 6 0 0 1 -6 6a6 6 0 0 1 6 6", false)],
        ["trash"] = [("M4 7l16 0", false), ("M10 11l0 6", false), ("M14 11l0 6", false), ("M5 7l1 12a2 2 0 0 0 2 2h8a2 2 0 0 0 2 -2l1 -12", false), ("M9 7v-3a1 1 0 0 1 1 -1h4a1 1 0 0 1 1 1v3", false)],
        ["x"] = [("M18 6l-12 12", false), ("M6 6l12 12", false)],
    };
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Dortetro.Preferences;

namespace Dortetro.Desktop.OutputRendering;

/// <summary>
/// Mutates the Plotly JSON spec for interactive modification without
/// re-rendering the plot: edit titles, legend visibility,
/// axis ranges, type transforms (linear ↔ log10), text annotations
/// (anchored in data or paper coords), and shape annotations (vertical /
/// horizontal lines).
/// </summary>
public sealed partial class PlotSpecPatcher
{
    private readonly JsonObject _root;

    public PlotSpecPatcher(string json)
    {
        // A JSON literal "null" parses to null and throws here. A non-object root such as an array
        // throws from AsObject.
        _root = JsonNode.Parse(json)?.AsObject()
                ?? throw new JsonException(Loc.T("OutputRendering.PlotSpecPatcher.PlotlySpecRootMustBeAn"));
    }

    public string ToJson() => _root.ToJsonString();

    /// <summary>Sets (or clears when null/empty) the title text.</summary>
    public void SetTitle(string title)
    {
        var layout = EnsureLayout();
        if (string.IsNullOrEmpty(title))
        {
            // If the title object has other keys such as font or subtitle, only its text is
            // removed. The whole title goes only when nothing else is left.
            if (layout["title"] is JsonObject t)
            {
                t.Remove("text");
                if (t.Count == 0) layout.Remove("title");
            }
            return;
        }

        if (layout["title"] is JsonObject titleObj)
            titleObj["text"] = title;
        else
            layout["title"] = new JsonObject { ["text"] = title };
    }

    /// <summary>Sets the subtitle (rendered just under the main title as part
    /// of Plotly's title object). Empty/null clears it.</summary>
    public void SetSubtitle(string subtitle)
    {
        var layout = EnsureLayout();
        if (layout["title"] is not JsonObject titleObj)
        {
            // A clear request with no title object does nothing, so no empty title is created.
            if (string.IsNullOrEmpty(subtitle)) return;
            titleObj = new JsonObject();
            layout["title"] = titleObj;
        }

        // Clearing the subtitle leaves the title object in place, even if it becomes empty.
        if (string.IsNullOrEmpty(subtitle))
            titleObj.Remove("subtitle");
        else if (titleObj["subtitle"] is JsonObject s)
            s["text"] = subtitle;
        else
            titleObj["subtitle"] = new JsonObject { ["text"] = subtitle };
    }

    public void SetShowLegend(bool visible)
    {
        var layout = EnsureLayout();
        layout["showlegend"] = visible;
    }

    /// <summary>Set a fixed axis range and disable autorange. Pass null for
    /// either bound to clear the fixed range.</summary>
    public void SetAxisRange(string axisKey, double? from, double? to)
    {
        // axisKey is "xaxis" or "yaxis".
        var layout = EnsureLayout();
        // AsObject throws if the key holds a non-object JSON value. A missing key yields null and
        // creates a new axis.
        var axis = layout[axisKey]?.AsObject();
        if (axis is null)
        {
            axis = new JsonObject();
            layout[axisKey] = axis;
        }

        // A fixed range needs both bounds. If either is null, the range and the autorange flag are
        // both dropped, which returns the axis to Plotly's default autoranging.
        if (from.HasValue && to.HasValue)
        {
            axis["range"] = new JsonArray(from.Value, to.Value);
            axis["autorange"] = false;
        }
        else
        {
            axis.Remove("range");
            axis.Remove("autorange");
        }
    }

    /// <summary>Switch an axis between linear (default) and log10 scale.</summary>
    public void SetAxisLog(string axisKey, bool log)
    {
        var layout = EnsureLayout();
        var axis = layout[axisKey]?.AsObject();
        if (axis is null)
        {
            // Turning log off on a missing axis is a no-op, so no empty axis object is created.
            if (!log) return;
            axis = new JsonObject();
            layout[axisKey] = axis;
        }

        if (log)
        {
            axis["type"] = "log";
            // Fall back to autorange so stale bounds don't carry over.
            if (axis["range"] is not null || axis["autorange"] is not null)
            {
                axis.Remove("range");
                axis["autorange"] = true;
            }
        }
        else
        {
            // Only a "log" type is removed. Any other explicit type, such as category or date, is
            // left as it is. GetValue<string> assumes "type" holds a string.
            if ((axis["type"]?.GetValue<string>() ?? "") == "log")
                axis.Remove("type");
        }
    }

    /// <summary>Adds a text annotation. When x/y are null the annotation is
    /// anchored in paper coordinates (0..1) — handy for placing labels in a
    /// margin without committing to data positions.</summary>
    public void AddTextAnnotation(string text, double? x, double? y, string color = "#303030")
    {
        AddTextAnnotationStyled(text, x, y, fontSize: 12, fontColor: color, bgColor: "rgba(255,255,255,0.8)", borderColor: color);
    }

    /// <summary>Adds a text annotation with full styling control: font size,
    /// bold/italic, optional leader arrow (with offset for the displaced
    /// label), background and border colors.</summary>
    public void AddTextAnnotationStyled(
        string text, double? x, double? y,
        int fontSize = 12, string fontColor = "#303030", bool bold = false, bool italic = false,
        string bgColor = "rgba(255,255,255,0.8)", string? borderColor = null, bool showArrow = false,
        double? ax = null, double? ay = null, int? anagraphId = null)
    {
        var annotations = EnsureAnnotations();
        var font = new JsonObject
        {
            ["size"] = fontSize,
        };
        if (!string.IsNullOrEmpty(fontColor)) font["color"] = fontColor;
        if (bold) font["weight"] = "bold";
        if (italic) font["style"] = "italic";

        var annotation = new JsonObject
        {
            ["text"] = text,
            ["showarrow"] = showArrow,
            ["font"] = font,
            ["borderwidth"] = 1,
            ["borderpad"] = 3,
        };
        // meta.anagraphId tags the annotation so it can be told apart from others in the spec.
        if (anagraphId.HasValue)
            annotation["meta"] = new JsonObject { ["anagraphId"] = anagraphId.Value };

        if (showArrow)
        {
            // Offset from the anchor (in px). The arrow head sits at the
            // anchor point, the text box lands at (ax, ay) relative to
            // the annotation's x/y position.
            annotation["axref"] = "pixel";
            annotation["ayref"] = "pixel";
            // The defaults of -40 px for ax and ay put the label up and to the left of the arrow
            // head.
            annotation["ax"] = ax ?? -40;
            annotation["ay"] = ay ?? -40;
            annotation["arrowhead"] = 2;
            annotation["arrowwidth"] = 1.5;
            if (!string.IsNullOrEmpty(fontColor))
                annotation["arrowcolor"] = fontColor;
        }

        if (!string.IsNullOrEmpty(bgColor)) annotation["bgcolor"] = bgColor;
        // If there is no border color, the border uses the font color. If both are empty, Plotly's
        // default border color applies.
        if (!string.IsNullOrEmpty(borderColor)) annotation["bordercolor"] = borderColor;
        else if (!string.IsNullOrEmpty(fontColor)) annotation["bordercolor"] = fontColor;

        // A null coordinate centres that axis in paper space at 0.5. x and y fall back
        // independently, so one can be in data units and the other in paper units.
        if (x.HasValue)
        {
            annotation["x"] = x.Value;
        }
        else
        {
            annotation["xref"] = "paper";
            annotation["x"] = 0.5;
            annotation["xanchor"] = "center";
        }
        if (y.HasValue)
        {
            annotation["y"] = y.Value;
        }
        else
        {
            annotation["yref"] = "paper";
            annotation["y"] = 0.5;
            annotation["yanchor"] = "middle";
        }
        annotations.Add(annotation);
    }

    /// <summary>Adds a horizontal line spanning the plot width at the given data y.</summary>
    public void AddHorizontalLine(double y, string color = "#E45756", string dash = "dash", string? label = null, double width = 1.4, int? anagraphId = null)
    {
        var shapes = EnsureShapes();
        var shape = new JsonObject
        {
            ["type"] = "line",
            ["xref"] = "paper",
            ["x0"] = 0,
            ["x1"] = 1,
            ["y0"] = y,
            ["y1"] = y,
            ["line"] = new JsonObject
            {
                ["color"] = color,
                ["dash"] = dash,
                ["width"] = width,
            },
        };
        if (anagraphId.HasValue)
            shape["meta"] = new JsonObject { ["anagraphId"] = anagraphId.Value };
        shapes.Add(shape);
        if (!string.IsNullOrWhiteSpace(label))
        {
            var anns = EnsureAnnotations();
            anns.Add(new JsonObject
            {
                ["text"] = label,
                ["showarrow"] = false,
                ["xref"] = "paper",
                ["x"] = 0.99,
                ["xanchor"] = "right",
                ["y"] = y,
                ["yanchor"] = "bottom",
                ["yshift"] = 4,
                ["font"] = new JsonObject { ["color"] = color, ["size"] = 11 },
                ["bgcolor"] = "rgba(255,255,255,0.7)",
                ["borderpad"] = 2,
            });
        }
    }

    /// <summary>Adds a vertical line spanning the plot height at the given data x.</summary>
    public void AddVerticalLine(double x, string color = "#4C78A8", string dash = "dash", string? label = null, double width = 1.4, int? anagraphId = null)
    {
        var shapes = EnsureShapes();
        var shape = new JsonObject
        {
            ["type"] = "line",
            ["yref"] = "paper",
            ["y0"] = 0,
            ["y1"] = 1,
            ["x0"] = x,
            ["x1"] = x,
            ["line"] = new JsonObject
            {
                ["color"] = color,
                ["dash"] = dash,
                ["width"] = width,
            },
        };
        if (anagraphId.HasValue)
            shape["meta"] = new JsonObject { ["anagraphId"] = anagraphId.Value };
        shapes.Add(shape);
        if (!string.IsNullOrWhiteSpace(label))
        {
            var anns = EnsureAnnotations();
            anns.Add(new JsonObject
            {
                ["text"] = label,
                ["showarrow"] = false,
                ["yref"] = "paper",
                ["y"] = 0.98,
                ["yanchor"] = "top",
                ["x"] = x,
                ["xanchor"] = "left",
                ["xshift"] = 4,
                ["font"] = new JsonObject { ["color"] = color, ["size"] = 11 },
                ["bgcolor"] = "rgba(255,255,255,0.7)",
                ["borderpad"] = 2,
            });
        }
    }

    /// <summary>Generic line segment between two data points (e.g. reference
    /// lines a la y = x). The label, when present, is placed at
    /// the segment's (x1, y1) endpoint with a small offset.</summary>
    public void AddSegment(double x0, double y0, double x1, double y1,
        string color = "#4C78A8", string dash = "solid", double width = 1.6, string? label = null, int? anagraphId = null)
    {
        var shapes = EnsureShapes();
        var shape = new JsonObject
        {
            ["type"] = "line",
            ["xref"] = "x",
            ["yref"] = "y",
            ["x0"] = x0,
            ["y0"] = y0,
            ["x1"] = x1,
            ["y1"] = y1,
            ["line"] = new JsonObject
            {
                ["color"] = color,
                ["dash"] = dash,
                ["width"] = width,
            },
        };
        if (anagraphId.HasValue)
            shape["meta"] = new JsonObject { ["anagraphId"] = anagraphId.Value };
        shapes.Add(shape);
        if (!string.IsNullOrWhiteSpace(label))
        {
            var anns = EnsureAnnotations();
            anns.Add(new JsonObject
            {
                ["text"] = label,
                ["showarrow"] = false,
                ["xref"] = "x",
                ["yref"] = "y",
                ["x"] = x1,
                ["y"] = y1,
                ["xanchor"] = "left",
                ["yanchor"] = "bottom",
                ["xshift"] = 4,
                ["font"] = new JsonObject { ["color"] = color, ["size"] = 11 },
                ["bgcolor"] = "rgba(255,255,255,0.7)",
                ["borderpad"] = 2,
            });
        }
    }

    /// <summary>Free-text annotation anchored to (xPaper, yPaper) in paper coords
    /// with optional shift offsets in pixels. Used for inline parameter rows.</summary>
    public void AddPaperText(double xPaper, double yPaper, string text, string color, string xanchor = "left",
        string yanchor = "top", double yShiftPx = 0, double xShiftPx = 0)
    {
        var anns = EnsureAnnotations();
        anns.Add(new JsonObject
        {
            ["text"] = text,
            ["showarrow"] = false,
            ["xref"] = "paper",
            ["yref"] = "paper",
            ["x"] = xPaper,
            ["y"] = yPaper,
            ["yshift"] = yShiftPx,
            ["xshift"] = xShiftPx,
            ["xanchor"] = xanchor,
            ["yanchor"] = yanchor,
            ["font"] = new JsonObject { ["color"] = color, ["size"] = 11 },
            ["bgcolor"] = "rgba(255,255,255,0.75)",
            ["borderpad"] = 1,
        });
    }

    /// <summary>Filled polygon shape (used for span ribbons). <c>path</c> is an
    /// SVG path string referencing data coordinates (e.g. "M x1 yLow L x2 yLow L x2 yHigh L x1 yHigh Z").
    /// Optional <c>label</c> places a small caption near (<c>labelX</c>, <c>labelY</c>).</summary>
    public void AddFilledPath(string path, string fillColor, string lineColor, double lineWidth = 1,
        string? label = null, double? labelX = null, double? labelY = null)
    {
        var shapes = EnsureShapes();
        shapes.Add(new JsonObject
        {
            ["type"] = "path",
            ["xref"] = "x",
            ["yref"] = "y",
            ["path"] = path,
            ["fillcolor"] = fillColor,
            ["line"] = new JsonObject { ["color"] = lineColor, ["width"] = lineWidth },
            ["layer"] = "below",
        });
        // The caption is added only when the label and both coordinates are present. Otherwise the
        // path is drawn without a label.
        if (!string.IsNullOrWhiteSpace(label) && labelX.HasValue && labelY.HasValue)
        {
            var anns = EnsureAnnotations();
            anns.Add(new JsonObject
            {
                ["text"] = label,
                ["showarrow"] = false,
                ["xref"] = "x",
                ["yref"] = "y",
                ["x"] = labelX.Value,
                ["y"] = labelY.Value,
                ["xanchor"] = "left",
                ["yanchor"] = "middle",
                ["xshift"] = 4,
                ["font"] = new JsonObject { ["color"] = lineColor, ["size"] = 11 },
                ["bgcolor"] = "rgba(255,255,255,0.7)",
                ["borderpad"] = 2,
            });
        }
    }

    /// <summary>Parameter CI bar: a short horizontal segment + caps in paper
    /// coordinates, with a tick mark in CI color at the estimate position.</summary>
    public void AddParamCiBarPaper(double loPaper, double hiPaper, double tickPaper, double paperY,
        string color, double capHalf = 0.012, string? label = null)
    {
        var shapes = EnsureShapes();
        var line = new JsonObject { ["color"] = color, ["width"] = 2.4 };
        // Each shape gets its own clone of the line style, because a JsonNode can have only one
        // parent. Adding the same instance to a second shape would throw.
        void Line(double x0, double y0, double x1, double y1)
        {
            shapes.Add(new JsonObject
            {
                ["type"] = "line",
                ["xref"] = "paper",
                ["yref"] = "paper",
                ["x0"] = x0, ["y0"] = y0, ["x1"] = x1, ["y1"] = y1,
                ["line"] = line.DeepClone(),
            });
        }

        // Base segment + end caps.
        Line(loPaper, paperY, hiPaper, paperY);
        Line(loPaper, paperY - capHalf, loPaper, paperY + capHalf);
        Line(hiPaper, paperY - capHalf, hiPaper, paperY + capHalf);

        // Tick mark at parameter value (slightly taller, same color).
        Line(tickPaper, paperY - capHalf * 1.4, tickPaper, paperY + capHalf * 1.4);

        if (!string.IsNullOrWhiteSpace(label))
        {
            var anns = EnsureAnnotations();
            anns.Add(new JsonObject
            {
                ["text"] = label,
                ["showarrow"] = false,
                ["xref"] = "paper",
                ["yref"] = "paper",
                // Place the label to the right of the bar by default.
                ["x"] = hiPaper,
                ["y"] = paperY,
                ["xanchor"] = "left",
                ["yanchor"] = "middle",
                ["xshift"] = 6,
                ["font"] = new JsonObject { ["color"] = color, ["size"] = 10 },
                ["bgcolor"] = "rgba(255,255,255,0.7)",
                ["borderpad"] = 1,
            });
        }
    }

    /// <summary>Horizontal (axis="x") CI bar drawn at a given paper y,
    /// spanning lo→hi data values, with small caps. When
    /// <paramref name="axis"/> != "x", draws a vertical bar along the y axis at
    /// paper x = <paramref name="paperPos"/>.</summary>
    public void AddParamCiBar(string axis, double lo, double hi, double paperPos, string color,
        double capHalf = 0.012, string? label = null)
    {
        var shapes = EnsureShapes();
        bool horizontal = axis == "x";
        var dataRef = horizontal ? "x" : "y";
        // Both branches yield "paper", so the bar's cross position (paperPos and the caps) is
        // always in paper coordinates, whatever the axis.
        var paperRef = horizontal ? "paper" : "paper";

        // Shapes are color-tinted polylines: base, two caps.
        var line = new JsonObject { ["color"] = color, ["width"] = 2.4 };
        // Arguments are (along-axis, across-axis) pairs. For a horizontal bar a is data x and b is
        // paper y, and for a vertical bar they swap, so x0 takes b0 and y0 takes a0.
        void Line(double a0, double b0, double a1, double b1)
        {
            var sh = new JsonObject
            {
                ["type"] = "line",
                ["xref"] = horizontal ? dataRef : paperRef,
                ["yref"] = horizontal ? paperRef : dataRef,
                ["x0"] = horizontal ? a0 : b0,
                ["y0"] = horizontal ? b0 : a0,
                ["x1"] = horizontal ? a1 : b1,
                ["y1"] = horizontal ? b1 : a1,
                ["line"] = line.DeepClone(),
            };
            shapes.Add(sh);
        }

        Line(lo, paperPos, hi, paperPos);
        // Caps in paper map from (paperPos ± capHalf) offset.
        Line(lo, paperPos - capHalf, lo, paperPos + capHalf);
        Line(hi, paperPos - capHalf, hi, paperPos + capHalf);

        if (!string.IsNullOrWhiteSpace(label))
        {
            var anns = EnsureAnnotations();
            anns.Add(new JsonObject
            {
                ["text"] = label,
                ["showarrow"] = false,
                ["xref"] = horizontal ? dataRef : paperRef,
                ["yref"] = horizontal ? paperRef : dataRef,
                ["x"] = horizontal ? (lo + hi) / 2 : paperPos,
                ["y"] = horizontal ? paperPos : (lo + hi) / 2,
                ["xanchor"] = horizontal ? "center" : (paperPos < 0.5 ? "right" : "left"),
                ["yanchor"] = horizontal ? "top" : "middle",
                ["yshift"] = horizontal ? -3 : 0,
                ["xshift"] = horizontal ? 0 : (paperPos < 0.5 ? -6 : 6),
                ["font"] = new JsonObject { ["color"] = color, ["size"] = 10 },
                ["bgcolor"] = "rgba(255,255,255,0.7)",
                ["borderpad"] = 1,
            });
        }
    }

    /// <summary>Bump the bottom, right and/or left margin so external annotations
    /// (parameter rows) do not collide with the x-axis title or the rightmost
    /// data column. Calls are idempotent — they only ever raise the existing
    /// margins.</summary>
    public void EnsureMarginAtLeast(double? bottom = null, double? right = null, double? left = null)
    {
        var layout = EnsureLayout();
        // The margin object is reattached to the layout even when it already existed. Assigning
        // the same node back to the same key leaves it unchanged.
        var margin = layout["margin"]?.AsObject() ?? new JsonObject();
        layout["margin"] = margin;

        if (bottom is double b)
        {
            // A margin is written only when it is missing or smaller than the request, so repeated
            // calls never shrink it. GetValue<double> assumes the existing value is a JSON number.
            if (margin["b"] is null || margin["b"]!.GetValue<double>() < b) margin["b"] = b;
        }
        if (right is double r)
        {
            if (margin["r"] is null || margin["r"]!.GetValue<double>() < r) margin["r"] = r;
        }
        if (left is double l)
        {
            if (margin["l"] is null || margin["l"]!.GetValue<double>() < l) margin["l"] = l;
        }
    }

}

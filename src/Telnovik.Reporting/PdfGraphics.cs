/*
 * Records drawing operations as deferred actions and replays them, in the order added, onto an
 * iText content byte stream when Play is called. Each Draw method captures its coordinates in a
 * closure and returns the same instance, so calls can be chained. Draw turns a PdfDrawing flag set
 * into those primitive lines, rectangles and ellipses for one rectangle.
 */
using iTextSharp.text.pdf;
using System.Collections.Generic;
using System;
using System.Drawing;

namespace Telnovik.Reporting
{
    /// <summary>
    /// 映像化コードの集まり
    /// </summary>
    public class PdfGraphics : List<Action<PdfContentByte>> {
        public PdfGraphics() {
            
        }

        public PdfGraphics DrawLine(float sx, float sy, float ex, float ey) {
            Add(p => {
                p.MoveTo(sx, sy);
                p.LineTo(ex, ey);
                p.Stroke();
            });
            return this;
        }

        public PdfGraphics DrawRectangle(float left, float top, float right, float bottom) {
            DrawRectangle(RectangleF.FromLTRB(left, top, right, bottom));
            return this;
        }

        public PdfGraphics DrawRectangle(RectangleF bounds) {
            Add(p => {
                // iText takes a corner plus a width and height here, whereas Ellipse below takes
                // two opposite corners.
                p.Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
                p.Stroke();
            });
            return this;
        }

        public PdfGraphics DrawEllipse(float left, float top, float right, float bottom) {
            return DrawEllipse(RectangleF.FromLTRB(left, top, right, bottom));
        }
        
        public PdfGraphics DrawEllipse(RectangleF bounds) {
            Add(p => {
                p.Ellipse(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                p.Stroke();
            });
            return this;
        }

        public PdfGraphics Draw(PdfDrawing drawing, RectangleF r) {
            if (drawing.HasFlag(PdfDrawing.SlashLine)) {
                DrawLine(r.Left, r.Top, r.Right, r.Bottom);
            }
            if (drawing.HasFlag(PdfDrawing.BackwardLine)) {
                DrawLine(r.Right, r.Top, r.Left, r.Bottom);
            }
            // BorderAll draws a single rectangle, and the four individual border flags are then
            // ignored.
            if (drawing.HasFlag(PdfDrawing.BorderAll)) {
                DrawRectangle(r);
            } else {
                if (drawing.HasFlag(PdfDrawing.BorderTop)) {
                    DrawLine(r.Left, r.Top, r.Right, r.Top);
                }
                if (drawing.HasFlag(PdfDrawing.BorderRight)) {
                    DrawLine(r.Right, r.Top, r.Right, r.Bottom);
                }
                if (drawing.HasFlag(PdfDrawing.BorderBottom)) {
                    DrawLine(r.Left, r.Bottom, r.Right, r.Bottom);
                }
                if (drawing.HasFlag(PdfDrawing.BorderLeft)) {
                    DrawLine(r.Left, r.Top, r.Left, r.Bottom);
                }
            }
            if (drawing.HasFlag(PdfDrawing.Ellipse)) {
                DrawEllipse(r);
            }
            if (drawing.HasFlag(PdfDrawing.HorizontalSeparator)) {
                // The separator runs through the middle: for Top 20 and Height 40 the line is
                // drawn at y = 40.
                DrawLine(r.Left, r.Top + r.Height / 2, r.Right, r.Top + r.Height / 2);
            }
            if (drawing.HasFlag(PdfDrawing.VerticalSeparator)) {
                DrawLine(r.Left + r.Width / 2, r.Top, r.Left + r.Width / 2, r.Bottom);
            }
            return this;
        }

        public PdfGraphics DrawImage(Image image, RectangleF r) {
            // The image is encoded when DrawImage is called, using its own raw format, so the
            // bytes are fixed before Play runs.
            var bytes = new System.IO.MemoryStream();
            image.Save(bytes, image.RawFormat);
            var img = iTextSharp.text.Image.GetInstance(bytes.ToArray());
            Add(p => {
                // The transform matrix scales the image to the rectangle's width and height and
                // places its lower-left corner at (Left, Top).
                p.AddImage(img, r.Width, 0, 0, r.Height, r.Left, r.Top, false);
            });
            return this;
        }

        public void Play(PdfContentByte content) {
            foreach (var act in this)
                act(content);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using FennoVex.elements;
using ZensaTra.Patch;
using FennoVex.resolutions;

namespace FennoVex.helper
{
    /// <summary>
    /// Maps each LED of a placed element to a source pixel and an output address.
    /// </summary>
    static class PatchHelper
    {

        /// <summary>
        /// calculates the position of a pixel depending 
        /// the position of the GrabbingLED and the ElementDefinition and generate a pathced pixel
        /// 
        /// width and height are the external measurements where the pixel is supposed to be
        /// </summary>
        /// <param name="el"></param>
        /// <param name="def"></param>
        /// <returns></returns>
        static internal void AddPatchedPixels(List<PatchedPixel> list, Element el, ElementDefinition edef, AbstractSourceResolution srcRes)
        {
            Point ledPos;
            foreach (GrabbingLED led in edef.GrabbingLEDs)
            {
                ledPos = new Point(0.0, 0.0);
                // With rotation, the LED position relative to the anchor is turned into polar
                // form, rotated by el.Rotation degrees, and turned back. Relative (1, 0) rotated
                // by 90 becomes (0, 1).
                if (el.Rotation != 0.0)
                {
                    // rotate the point (cartesian to
                    Point rel = led.Position - edef.AnchorDisplacement;
                    double r = Math.Sqrt(rel.X * rel.X + rel.Y * rel.Y);
                    double a = Math.Atan2(rel.Y, rel.X) + Math.PI * el.Rotation / 180.0;
                    if (a > Math.PI * 2.0)
                        a -= Math.PI * 2.0;
                    ledPos = el.Position + new Vector(r * Math.Cos(a), r * Math.Sin(a));
                }
                else
                {
                    ledPos = el.Position + (Vector)led.Position - el.AnchorDisplacement;
                }

                // calculate the offset
                Vector offs = new Vector(ledPos.X - (srcRes.TotalOffsetX * srcRes.ScaleX),
                                         ledPos.Y - (srcRes.TotalOffsetY * srcRes.ScaleY));
                // calculate the pixel coordinates
                int x = (int)Math.Round(offs.X / srcRes.ScaleX, MidpointRounding.AwayFromZero);
                // Both axes round half away from zero, so 2.5 becomes 3 and -0.5 becomes -1; the
                // latter is then dropped as off-target.
                int y = (int)Math.Round(offs.Y / srcRes.ScaleY, MidpointRounding.AwayFromZero);

                // only add Pathed Pixels that are actually on the target.
                if (x < 0 || y < 0 || x >= srcRes.Resolution.Width || y >= srcRes.Resolution.Height)
                {
                    // LEDs that fall outside the source resolution are skipped, not clamped to the
                    // edge.
                    continue;
                }

                // calculate the address
                int uni = el.Universe + led.Universe;
                // Universe and channel are the element's base plus the LED's relative value: start
                // address 10 plus channel 3 gives 13. The sum is not wrapped into the next
                // universe.
                int add = el.StartAddress + led.Channel;

                // generate the patched pixel
                list.Add(new PatchedPixel(x, y, uni, add, edef.LEDType, edef.MaximumFramerate));
            }
        }

        /// <summary>
        /// Same mapping as above, with vec added to the element position as an extra displacement.
        /// </summary>
        static internal void AddPatchedPixels(List<PatchedPixel> list, Element el, Vector vec, ElementDefinition edef, AbstractSourceResolution srcRes)
        {
            Point ledPos;
            foreach (GrabbingLED led in edef.GrabbingLEDs)
            {
                ledPos = new Point(0.0, 0.0);
                if (el.Rotation != 0.0)
                {
                    // rotate the point (cartesian to
                    Point rel = led.Position - edef.AnchorDisplacement;
                    double r = Math.Sqrt(rel.X * rel.X + rel.Y * rel.Y);
                    double a = Math.Atan2(rel.Y, rel.X) + Math.PI * el.Rotation / 180.0;
                    if (a > Math.PI * 2.0)
                        a -= Math.PI * 2.0;
                    ledPos = el.Position + vec + new Vector(r * Math.Cos(a), r * Math.Sin(a));
                }
                else
                {
                    ledPos = el.Position + vec + (Vector)led.Position - el.AnchorDisplacement;
                }

                // calculate the offset
                Vector offs = new Vector(ledPos.X - (srcRes.TotalOffsetX * srcRes.ScaleX),
                                         ledPos.Y - (srcRes.TotalOffsetY * srcRes.ScaleY));
                // calculate the pixel coordinates
                int x = (int)Math.Round(offs.X / srcRes.ScaleX, MidpointRounding.AwayFromZero);
                int y = (int)Math.Round(offs.Y / srcRes.ScaleY, MidpointRounding.AwayFromZero);

                // only add Pathed Pixels that are actually on the target.
                if (x < 0 || y < 0 || x >= srcRes.Resolution.Width || y >= srcRes.Resolution.Height)
                {
                    continue;
                }

                // calculate the address
                int uni = el.Universe + led.Universe;
                int add = el.StartAddress + led.Channel;

                // generate the patched pixel
                list.Add(new PatchedPixel(x, y, uni, add, edef.LEDType, edef.MaximumFramerate));
            }
        }
    }
}

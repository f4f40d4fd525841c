/*
 * Builds a fixed-size About dialog whose whole layout is computed in code: every size and position
 * is given in design pixels and converted through U, using a scale factor fixed once in the
 * constructor. The window is split into header, body and footer panels stacked vertically, with
 * two rounded detail cards in the body filled by AddLeftDetails and AddRightDetails. The label
 * factories TextLabel, Section, Body and Link give each text control its font, colour and
 * alignment. Link wires clicks to OpenLink, which hands the target to the shell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IfcImage
{
    internal sealed class AboutDialog : Form
    {
        /// <summary>
        /// Multiplier from design pixels to device pixels; it is set once in the constructor and is
        /// always positive, so every U call in the dialog uses the same factor.
        /// </summary>
        private readonly float _scale;

        /// <summary>
        /// Scales a design measurement and rounds it to the nearest whole pixel, e.g. at scale
        /// 1.25, U(680) = 850 and U(660) = 825; at scale 1, values pass through unchanged.
        /// </summary>
        private int U(float designPixels)
        {
            return (int)Math.Round(designPixels * _scale);
        }

        public AboutDialog()
        {
            // A zero or negative UI scale falls back to 1 so that U never collapses the layout to
            // zero or negative sizes.
            _scale = Theme.UiScale <= 0f ? 1f : Theme.UiScale;
            Text = "About IFC NXT - Image File Converter";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Theme.Background;
            ClientSize = new Size(U(680), U(660));
            Font = Theme.Font(9);
            // Scaling is done by hand through U, so WinForms auto-scaling is turned off to keep
            // the two from compounding.
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;

            // If the executable's icon can't be extracted, the exception is dropped and the form
            // keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel header = new Panel { BackColor = Theme.HeaderBackground };
            Panel body = new Panel { BackColor = Theme.Background };
            Panel footer = new Panel { BackColor = Theme.HeaderBackground };
            // The header takes the top 112 design pixels and the footer the bottom 64; the body
            // fills the gap between them, e.g. 660 - 176 = 484 pixels tall at scale 1.
            header.SetBounds(0, 0, ClientSize.Width, U(112));
            footer.SetBounds(0, ClientSize.Height - U(64), ClientSize.Width, U(64));
            body.SetBounds(0, U(112), ClientSize.Width, ClientSize.Height - U(176));

            header.Paint += delegate(object s, PaintEventArgs e)
            {
                // The line is drawn at Height - 1, the last visible row, to form a divider under
                // the header.
                using (Pen border = new Pen(Theme.Border, 1)) e.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                // Row 0 of the footer gives a divider along its top edge, matching the header's
                // bottom line.
                using (Pen border = new Pen(Theme.Border, 1)) e.Graphics.DrawLine(border, 0, 0, footer.Width, 0);
            };

            LogoMark appMark = new LogoMark { BackColor = Theme.HeaderBackground };
            appMark.SetBounds(U(28), U(24), U(56), U(56));
            Label title = TextLabel("IFC NXT - Image File Converter", Theme.Semibold(14.5f), Theme.TextPrimary);
            title.SetBounds(U(100), U(20), U(540), U(30));
            Label version = TextLabel("Version 1.0.0  ·  Windows 10 / 11  ·  64-bit", Theme.Font(8.9f), Theme.TextSecondary);
            version.SetBounds(U(101), U(51), U(540), U(20));
            Label product = TextLabel("Portable image conversion and batch processing", Theme.Font(9.1f), Theme.Accent);
            product.SetBounds(U(101), U(73), U(540), U(20));
            header.Controls.Add(appMark);
            header.Controls.Add(title);
            header.Controls.Add(version);
            header.Controls.Add(product);

            Label developerHeading = Section("DEVELOPED & PUBLISHED BY");
            developerHeading.SetBounds(U(28), U(14), U(624), U(16));
            // TextLabel defaults to a white background, so labels placed on the body are
            // recoloured to blend with it.
            developerHeading.BackColor = Theme.Background;
            Label company = TextLabel("Contoso Systems – Computer and network services", Theme.Semibold(11.5f), Theme.TextPrimary);
            company.SetBounds(U(28), U(32), U(624), U(22));
            company.BackColor = Theme.Background;
            Label support = TextLabel("Contoso Systems – Advanced Solutions  ·  Founded 2023  ·  Springfield & Riverton, Exampleland", Theme.Font(8.8f), Theme.TextSecondary);
            support.SetBounds(U(28), U(56), U(624), U(18));
            support.BackColor = Theme.Background;
            body.Controls.Add(developerHeading);
            body.Controls.Add(company);
            body.Controls.Add(support);

            CardPanel left = new CardPanel { FillColor = Theme.Surface, BorderColor = Theme.Border, CornerRadius = 11, BackColor = Theme.Background };
            // The card's bounds must be set before it is filled, because the detail methods size
            // their labels from card.Width.
            left.SetBounds(U(28), U(84), U(302), U(228));
            AddLeftDetails(left);
            body.Controls.Add(left);

            CardPanel right = new CardPanel { FillColor = Theme.Surface, BorderColor = Theme.Border, CornerRadius = 11, BackColor = Theme.Background };
            right.SetBounds(U(350), U(84), U(302), U(228));
            AddRightDetails(right);
            body.Controls.Add(right);

            Label productHeading = Section("PRODUCT & RUNTIME");
            productHeading.SetBounds(U(28), U(326), U(624), U(16));
            productHeading.BackColor = Theme.Background;
            Label productLine = TextLabel("IFC NXT - Image File Converter  ·  Version 1.0.0 (64-bit)", Theme.Font(8.9f), Theme.TextPrimary);
            productLine.SetBounds(U(28), U(344), U(624), U(18));
            productLine.BackColor = Theme.Background;
            // The format count is read from ImageOutputFormats.All when the dialog is built, so
            // the text follows that list.
            Label runtime = TextLabel(ImageOutputFormats.All.Count + " output image formats  ·  Bundled ImageMagick 7.1.2-36 · Apache 2.0  ·  No installer, no telemetry", Theme.Font(8.5f), Theme.TextSecondary);
            runtime.SetBounds(U(28), U(364), U(624), U(18));
            runtime.BackColor = Theme.Background;
            Label copyright = TextLabel("© 2026 Contoso Systems. All rights reserved.", Theme.Font(8.4f), Theme.TextMuted);
            copyright.SetBounds(U(28), U(388), U(624), U(18));
            copyright.BackColor = Theme.Background;
            Label designed = TextLabel("IFC NXT is designed and supported in Springfield and Riverton, Exampleland.", Theme.Font(8.4f), Theme.TextSecondary);
            designed.SetBounds(U(28), U(420), U(624), U(18));
            designed.BackColor = Theme.Background;
            body.Controls.Add(productHeading);
            body.Controls.Add(productLine);
            body.Controls.Add(runtime);
            body.Controls.Add(copyright);
            body.Controls.Add(designed);

            // The display text and the opened target are separate, so the caption's prefix never
            // reaches the shell.
            LinkLabel website = Link("Website: https://contoso.example", "https://contoso.example");
            website.SetBounds(U(28), U(18), U(245), U(28));
            LinkLabel email = Link("Email: info@contoso.example", "mailto:info@contoso.example");
            email.SetBounds(U(286), U(18), U(245), U(28));
            AccentButton close = new AccentButton { Text = "Close", SurfaceColor = Theme.Surface, CornerRadius = 9 };
            close.SetBounds(U(560), U(14), U(92), U(36));
            close.Click += delegate { Close(); };
            footer.Controls.Add(website);
            footer.Controls.Add(email);
            footer.Controls.Add(close);

            Controls.Add(body);
            Controls.Add(header);
            Controls.Add(footer);
            // Close serves as both cancel and accept button, so Escape and Enter both dismiss the
            // dialog.
            CancelButton = close;
            AcceptButton = close;
        }

        /// <summary>
        /// Stacks heading and text pairs down the card with a running y offset. Headings are 14
        /// pixels tall plus a 5-pixel gap (step 19), and the three-line blocks are 54 pixels plus
        /// an 8-pixel gap (step 62). Widths leave 16 design pixels of padding on each side.
        /// </summary>
        private void AddLeftDetails(CardPanel card)
        {
            int x = U(16);
            int y = U(12);
            Label office = Section("HEAD OFFICE");
            office.SetBounds(x, y, card.Width - U(32), U(14));
            card.Controls.Add(office);
            y += U(19);
            Label officeText = Body("1 Example Street\n000 00 Springfield\nExampleland");
            officeText.SetBounds(x, y, card.Width - U(32), U(54));
            card.Controls.Add(officeText);
            y += U(62);
            Label branch = Section("RIVERTON BRANCH");
            branch.SetBounds(x, y, card.Width - U(32), U(14));
            card.Controls.Add(branch);
            y += U(19);
            Label branchText = Body("2 Sample Road\n000 00 Riverton\nExampleland");
            branchText.SetBounds(x, y, card.Width - U(32), U(54));
            card.Controls.Add(branchText);
        }

        /// <summary>
        /// Uses the same stacking as AddLeftDetails, but the five-line text blocks get 82 pixels
        /// and the following heading starts 91 pixels lower.
        /// </summary>
        private void AddRightDetails(CardPanel card)
        {
            int x = U(16);
            int y = U(12);
            Label contact = Section("CONTACT");
            contact.SetBounds(x, y, card.Width - U(32), U(14));
            card.Controls.Add(contact);
            y += U(19);
            Label contactText = Body("+00 000 000 0000  (Springfield)\n+00 000 000 0001  (Riverton)\n+00 000 000 0002  (Mobile)\ninfo@contoso.example\nhttps://contoso.example");
            contactText.SetBounds(x, y, card.Width - U(32), U(82));
            card.Controls.Add(contactText);
            y += U(91);
            Label legal = Section("LEGAL & TAX");
            legal.SetBounds(x, y, card.Width - U(32), U(14));
            card.Controls.Add(legal);
            y += U(19);
            Label legalText = Body("Manager: Jane Doe\nVAT No.: 000000000\nTax Office: Example Tax Office\nGEMI No.: 00000000000\nFounded: 2023");
            legalText.SetBounds(x, y, card.Width - U(32), U(82));
            card.Controls.Add(legalText);
        }

        /// <summary>
        /// Builds a fixed-size, vertically centred label that ends with an ellipsis when its text
        /// overruns. With mnemonics off, an '&amp;' such as in "DEVELOPED &amp; PUBLISHED BY" is
        /// drawn literally instead of becoming an access-key underline.
        /// </summary>
        private static Label TextLabel(string text, Font font, Color color)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                BackColor = Color.White,
                ForeColor = color,
                Font = font,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
                AutoEllipsis = true
            };
        }

        /// <summary>
        /// Used for the small muted captions above each group of details.
        /// </summary>
        private static Label Section(string text)
        {
            return TextLabel(text, Theme.Semibold(7.9f), Theme.TextMuted);
        }

        private static Label Body(string text)
        {
            Label label = TextLabel(text, Theme.Font(8.5f), Theme.TextSecondary);
            // Multi-line text is anchored to the top so its lines start just under the section
            // heading instead of being centred in the box.
            label.TextAlign = ContentAlignment.TopLeft;
            label.UseMnemonic = false;
            return label;
        }

        /// <summary>
        /// Builds a link label for the footer that opens target when clicked. The visited colour
        /// equals the normal colour, so a link looks the same after use, and the underline appears
        /// only on hover.
        /// </summary>
        private static LinkLabel Link(string text, string target)
        {
            LinkLabel label = new LinkLabel
            {
                Text = text,
                AutoSize = false,
                BackColor = Color.White,
                Font = Theme.Font(8.4f),
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentDark,
                VisitedLinkColor = Theme.Accent,
                LinkBehavior = LinkBehavior.HoverUnderline,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };
            // The anonymous handler captures target, so each label opens its own address.
            label.LinkClicked += delegate { OpenLink(target); };
            return label;
        }

        private static void OpenLink(string target)
        {
            try
            {
                // Shell execution passes both web and mailto targets to their default handlers. If
                // no handler exists, the failure is ignored and nothing opens.
                // The started process is not watched, so its handle is released at once.
                using (Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }))
                {
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * A borderless, always-on-top window shows the progress of an update: a logo, title, status line,
 * detail line and an indeterminate progress bar that a timer slides across its track. Callers on
 * any thread report progress with SetStatus and finish with SetCompleted or SetFailed. These
 * marshal onto the UI thread, stop the animation and fill the bar green or red. OnResize clips the
 * window to a rounded rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class UpdateStatusWindow : Form {
  private readonly Label statusLabel;
  private readonly Label detailLabel;
  private readonly Panel progressTrack;
  private readonly Panel progressFill;
  private readonly System.Windows.Forms.Timer animationTimer;
  /// <summary>
  /// Current Left of the fill panel inside the track, in pixels; it goes negative so the bar can
  /// slide in from the left edge.
  /// </summary>
  private int animationOffset;

  public UpdateStatusWindow(string appPath, string version) {
    Width = 430;
    Height = 286;
    Text = "AX 加速器升级";
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    TopMost = true;
    BackColor = Color.White;
    Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

    // Left uses the form Width already set to 430, so (430 - 78) / 2 = 176 centres the logo.
    PictureBox logo = new PictureBox {
      Width = 78,
      Height = 78,
      Left = (Width - 78) / 2,
      Top = 30,
      SizeMode = PictureBoxSizeMode.Zoom,
      BackColor = Color.Transparent
    };

    string iconPath = Path.Combine(Path.GetDirectoryName(appPath), "resources", "icon.ico");
    // Logo sources are tried in order: embedded resource, the icon file next to the app, then the
    // app's associated icon. Any exception leaves the logo empty instead of failing window
    // creation.
    try {
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLogo.png")) {
        if (stream != null) {
          using (Image embedded = Image.FromStream(stream)) {
            // Copying into a new Bitmap lets the resource stream and decoded image be disposed,
            // since an image from Image.FromStream needs its stream kept open.
            logo.Image = new Bitmap(embedded);
          }
        }
      }
      // The else branch is reached only when no image was loaded and the icon file is absent.
      if (logo.Image == null && File.Exists(iconPath)) using (Icon icon = new Icon(iconPath, 96, 96)) logo.Image = icon.ToBitmap();
      else if (logo.Image == null && File.Exists(appPath)) using (Icon icon = Icon.ExtractAssociatedIcon(appPath)) logo.Image = icon.ToBitmap();
    } catch {
    }

    Label title = new Label {
      AutoSize = false,
      Width = 390,
      Height = 34,
      Left = 20,
      Top = 116,
      TextAlign = ContentAlignment.MiddleCenter,
      Text = "正在升级 AX 加速器",
      ForeColor = Color.FromArgb(17, 38, 64),
      Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold, GraphicsUnit.Point)
    };

    statusLabel = new Label {
      AutoSize = false,
      Width = 390,
      Height = 24,
      Left = 20,
      Top = 156,
      TextAlign = ContentAlignment.MiddleCenter,
      Text = "正在准备更新，请不要重复打开客户端",
      ForeColor = Color.FromArgb(91, 109, 132),
      Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point)
    };

    detailLabel = new Label {
      AutoSize = false,
      Width = 390,
      Height = 20,
      Left = 20,
      Top = 224,
      TextAlign = ContentAlignment.MiddleCenter,
      Text = string.IsNullOrWhiteSpace(version) ? "完成后将自动重启" : "正在升级至 v" + version + "，完成后将自动重启",
      ForeColor = Color.FromArgb(145, 158, 175),
      Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Regular, GraphicsUnit.Point)
    };

    progressTrack = new Panel {
      Width = 330,
      Height = 7,
      Left = 50,
      Top = 198,
      BackColor = Color.FromArgb(239, 243, 247)
    };

    progressFill = new Panel {
      Width = 92,
      Height = 7,
      Left = 0,
      Top = 0,
      BackColor = Color.FromArgb(255, 121, 0)
    };
    progressTrack.Controls.Add(progressFill);

    Controls.Add(logo);
    Controls.Add(title);
    Controls.Add(statusLabel);
    Controls.Add(detailLabel);
    Controls.Add(progressTrack);

    // A Forms timer ticks on the UI thread, so the handler moves the panel directly; 5 px every 24
    // ms is about 208 px per second.
    animationTimer = new System.Windows.Forms.Timer { Interval = 24 };
    animationTimer.Tick += delegate {
      animationOffset += 5;
      // Once the offset passes 330 + 92 = 422 the fill has fully left the track, so it restarts at
      // -92 and re-enters from the left, clipped by the track.
      if (animationOffset > progressTrack.Width + progressFill.Width) animationOffset = -progressFill.Width;
      progressFill.Left = animationOffset;
    };
    animationTimer.Start();

    // Activate on Shown brings the borderless window to the foreground.
    Shown += delegate { Activate(); };
  }

  protected override void OnResize(EventArgs eventArgs) {
    base.OnResize(eventArgs);
    // Four 36 x 36 arcs of radius 18, one per corner, joined into a closed shape; rebuilt on each
    // resize because the corners depend on Width and Height.
    using (GraphicsPath path = new GraphicsPath()) {
      int radius = 18;
      path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
      path.AddArc(Width - radius * 2, 0, radius * 2, radius * 2, 270, 90);
      path.AddArc(Width - radius * 2, Height - radius * 2, radius * 2, radius * 2, 0, 90);
      path.AddArc(0, Height - radius * 2, radius * 2, radius * 2, 90, 90);
      path.CloseFigure();
      Region = new Region(path);
    }
  }

  public void SetStatus(string status) {
    // Calls after the window is disposed are ignored.
    if (IsDisposed) return;
    if (InvokeRequired) {
      // BeginInvoke posts the call to the UI thread without blocking the caller; there
      // InvokeRequired is false and the label is set.
      BeginInvoke(new Action<string>(SetStatus), status);
    } else statusLabel.Text = status;
  }

  public void SetCompleted() {
    if (IsDisposed) return;
    if (InvokeRequired) {
      BeginInvoke(new Action(SetCompleted));
    } else {
      // Stopping the timer first keeps later ticks from moving the fill once it spans the whole
      // track.
      animationTimer.Stop();
      progressFill.Left = 0;
      progressFill.Width = progressTrack.Width;
      progressFill.BackColor = Color.FromArgb(33, 174, 111);
      statusLabel.Text = "升级完成，正在自动重启加速器";
      detailLabel.Text = "请稍候，新版本即将打开";
    }
  }

  /// <summary>
  /// Mirrors SetCompleted but colours the bar red and shows failure text.
  /// </summary>
  public void SetFailed() {
    if (IsDisposed) return;
    if (InvokeRequired) {
      BeginInvoke(new Action(SetFailed));
    } else {
      animationTimer.Stop();
      progressFill.Left = 0;
      progressFill.Width = progressTrack.Width;
      progressFill.BackColor = Color.FromArgb(229, 78, 89);
      statusLabel.Text = "本次升级未完成";
      detailLabel.Text = "AX 加速器将保留原版本，请重新打开后再试";
    }
  }
}

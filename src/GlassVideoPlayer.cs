using Microsoft.Win32;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using LibVLCSharp.Shared;
using WinForms = System.Windows.Forms;

namespace GlassVideoPlayer;

public partial class MainWindow : Window, IComponentConnector
{
    void IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1:
                ((MainWindow)target).Loaded += Window_Loaded;
                ((MainWindow)target).Closing += Window_Closing;
                ((MainWindow)target).PreviewKeyDown += Window_PreviewKeyDown;
                ((MainWindow)target).MouseMove += Window_MouseMove;
                ((MainWindow)target).MouseLeave += Window_MouseLeave;
                ((MainWindow)target).MouseWheel += Window_MouseWheel;
                ((MainWindow)target).PreviewMouseDown += Window_PreviewMouseDown;
                ((MainWindow)target).PreviewMouseUp += Window_PreviewMouseUp;
                ((MainWindow)target).LostMouseCapture += Window_LostMouseCapture;
                ((MainWindow)target).DragEnter += Window_DragEnter;
                ((MainWindow)target).DragLeave += Window_DragLeave;
                ((MainWindow)target).Drop += Window_Drop;
                break;
            case 2:
                Root = (Grid)target;
                ((FrameworkElement)Root).SizeChanged += Root_SizeChanged;
                break;
            case 3:
                VideoLayer = (Grid)target;
                break;
            case 4:
                SharedZoomScale = (ScaleTransform)target;
                break;
            case 5:
                SharedVideoRotate = (RotateTransform)target;
                break;
            case 6:
                SharedVideoTranslate = (TranslateTransform)target;
                break;
            case 7:
                PrimaryVideoHost = (Grid)target;
                break;
            case 8:
                VideoSurface = (VideoFrameSurface)target;
                break;
            case 9:
                ZoomScale = (ScaleTransform)target;
                break;
            case 10:
                VideoRotate = (RotateTransform)target;
                break;
            case 11:
                VideoTranslate = (TranslateTransform)target;
                break;
            case 12:
                SeekPreviewSurface = (Image)target;
                break;
            case 13:
                SeekPreviewZoomScale = (ScaleTransform)target;
                break;
            case 14:
                SeekPreviewRotate = (RotateTransform)target;
                break;
            case 15:
                SeekPreviewTranslate = (TranslateTransform)target;
                break;
            case 16:
                ComparisonVideoHost = (Grid)target;
                break;
            case 17:
                ComparisonSurface = (ComparisonVideoSurface)target;
                break;
            case 18:
                ComparisonZoomScale = (ScaleTransform)target;
                break;
            case 19:
                ComparisonVideoRotate = (RotateTransform)target;
                break;
            case 20:
                ComparisonVideoTranslate = (TranslateTransform)target;
                break;
            case 21:
                StartupVideoCover = (Rectangle)target;
                break;
            case 22:
                VideoDimOverlay = (Rectangle)target;
                break;
            case 23:
                SubtitleLayer = (Grid)target;
                break;
            case 24:
                SubtitleDisplayBorder = (Border)target;
                break;
            case 25:
                SubtitleDisplayText = (TextBlock)target;
                break;
            case 26:
                DropOverlay = (Border)target;
                break;
            case 27:
                OverlayRoot = (Grid)target;
                break;
            case 28:
                TitleBar = (Grid)target;
                break;
            case 29:
                CurrentFileDragHandle = (Border)target;
                ((UIElement)CurrentFileDragHandle).PreviewMouseLeftButtonDown += CurrentFileDragHandle_PreviewMouseLeftButtonDown;
                ((UIElement)CurrentFileDragHandle).PreviewMouseLeftButtonUp += CurrentFileDragHandle_PreviewMouseLeftButtonUp;
                ((UIElement)CurrentFileDragHandle).PreviewMouseMove += CurrentFileDragHandle_PreviewMouseMove;
                ((UIElement)CurrentFileDragHandle).MouseRightButtonUp += CurrentFileDragHandle_MouseRightButtonUp;
                ((UIElement)CurrentFileDragHandle).MouseEnter += CurrentFileDragHandle_MouseEnter;
                ((UIElement)CurrentFileDragHandle).LostMouseCapture += CurrentFileDragHandle_LostMouseCapture;
                break;
            case 30:
                CurrentFileDragDots = (UniformGrid)target;
                break;
            case 31:
                ((UIElement)(Border)target).MouseLeftButtonDown += DragArea_MouseLeftButtonDown;
                break;
            case 32:
                SortStatusText = (TextBlock)target;
                break;
            case 33:
                ((ButtonBase)(Button)target).Click += MinimizeButton_Click;
                break;
            case 34:
                ((ButtonBase)(Button)target).Click += MaximizeButton_Click;
                break;
            case 35:
                ((ButtonBase)(Button)target).Click += CloseButton_Click;
                break;
            case 36:
                HardHideButton = (Button)target;
                ((ButtonBase)HardHideButton).Click += HardHideButton_Click;
                break;
            case 37:
                SettingsButton = (Button)target;
                ((ButtonBase)SettingsButton).Click += SettingsButton_Click;
                break;
            case 38:
                ComparisonButton = (Button)target;
                ((ButtonBase)ComparisonButton).Click += ComparisonButton_Click;
                break;
            case 39:
                ViewTransformButton = (Button)target;
                ((ButtonBase)ViewTransformButton).Click += ViewTransformButton_Click;
                break;
            case 40:
                ResetViewButton = (Button)target;
                ((ButtonBase)ResetViewButton).Click += ResetViewTransformButton_Click;
                break;
            case 41:
                ViewTransformPopover = (Border)target;
                break;
            case 42:
                ViewTransformStatusText = (TextBlock)target;
                break;
            case 43:
                ((ButtonBase)(Button)target).Click += CloseViewTransformButton_Click;
                break;
            case 44:
                RotateViewButton = (Button)target;
                ((ButtonBase)RotateViewButton).Click += RotateViewButton_Click;
                break;
            case 45:
                HorizontalMirrorButton = (Button)target;
                ((ButtonBase)HorizontalMirrorButton).Click += HorizontalMirrorButton_Click;
                break;
            case 46:
                VerticalMirrorButton = (Button)target;
                ((ButtonBase)VerticalMirrorButton).Click += VerticalMirrorButton_Click;
                break;
            case 47:
                ((ButtonBase)(Button)target).Click += ResetViewTransformButton_Click;
                break;
            case 48:
                ((ButtonBase)(Button)target).Click += OpenInDorroNiaButton_Click;
                break;
            case 49:
                FileActionsPopover = (Border)target;
                break;
            case 50:
                FileActionsNameText = (TextBlock)target;
                break;
            case 51:
                ((ButtonBase)(Button)target).Click += CloseFileActionsButton_Click;
                break;
            case 52:
                ((ButtonBase)(Button)target).Click += RenameCurrentFileButton_Click;
                break;
            case 53:
                ((ButtonBase)(Button)target).Click += MoveCurrentFileButton_Click;
                break;
            case 54:
                ((ButtonBase)(Button)target).Click += RecycleCurrentFileButton_Click;
                break;
            case 55:
                ActionFolderOneButton = (Button)target;
                ((ButtonBase)ActionFolderOneButton).Click += MoveToActionFolderButton_Click;
                break;
            case 56:
                ActionFolderTwoButton = (Button)target;
                ((ButtonBase)ActionFolderTwoButton).Click += MoveToActionFolderButton_Click;
                break;
            case 57:
                ((ButtonBase)(Button)target).Click += OpenFileActionSettingsButton_Click;
                break;
            case 58:
                PrevVideoButton = (Button)target;
                ((ButtonBase)PrevVideoButton).Click += PrevVideoButton_Click;
                break;
            case 59:
                NextVideoButton = (Button)target;
                ((ButtonBase)NextVideoButton).Click += NextVideoButton_Click;
                break;
            case 60:
                ComparisonWipeLayer = (Canvas)target;
                break;
            case 61:
                ComparisonVerticalWipeThumb = (Thumb)target;
                ComparisonVerticalWipeThumb.DragDelta += ComparisonVerticalWipeThumb_DragDelta;
                break;
            case 62:
                ComparisonHorizontalWipeThumb = (Thumb)target;
                ComparisonHorizontalWipeThumb.DragDelta += ComparisonHorizontalWipeThumb_DragDelta;
                break;
            case 63:
                ComparisonControlPanel = (Border)target;
                break;
            case 64:
                ComparisonFilesText = (TextBlock)target;
                break;
            case 65:
                ComparisonSharedTransformButton = (Button)target;
                ((ButtonBase)ComparisonSharedTransformButton).Click += ComparisonSharedTransformButton_Click;
                break;
            case 66:
                ((ButtonBase)(Button)target).Click += ReplaceComparisonVideoButton_Click;
                break;
            case 67:
                ((ButtonBase)(Button)target).Click += SwapComparisonVideosButton_Click;
                break;
            case 68:
                ((ButtonBase)(Button)target).Click += HideComparisonPanelButton_Click;
                break;
            case 69:
                ((ButtonBase)(Button)target).Click += CloseComparisonButton_Click;
                break;
            case 70:
                ComparisonSideBySideButton = (Button)target;
                ((ButtonBase)ComparisonSideBySideButton).Click += ComparisonSideBySideButton_Click;
                break;
            case 71:
                ComparisonOverlayButton = (Button)target;
                ((ButtonBase)ComparisonOverlayButton).Click += ComparisonOverlayButton_Click;
                break;
            case 72:
                ComparisonVerticalWipeButton = (Button)target;
                ((ButtonBase)ComparisonVerticalWipeButton).Click += ComparisonVerticalWipeButton_Click;
                break;
            case 73:
                ComparisonHorizontalWipeButton = (Button)target;
                ((ButtonBase)ComparisonHorizontalWipeButton).Click += ComparisonHorizontalWipeButton_Click;
                break;
            case 74:
                ComparisonOpacityPanel = (StackPanel)target;
                break;
            case 75:
                ComparisonOpacitySlider = (Slider)target;
                ((RangeBase)ComparisonOpacitySlider).ValueChanged += ComparisonOpacitySlider_ValueChanged;
                break;
            case 76:
                ComparisonOpacityText = (TextBlock)target;
                break;
            case 77:
                ComparisonWipePositionPanel = (StackPanel)target;
                break;
            case 78:
                ComparisonWipeSlider = (Slider)target;
                ((RangeBase)ComparisonWipeSlider).ValueChanged += ComparisonWipeSlider_ValueChanged;
                break;
            case 79:
                ComparisonWipeText = (TextBlock)target;
                break;
            case 80:
                ((ButtonBase)(Button)target).Click += ComparisonOffsetFrameBackButton_Click;
                break;
            case 81:
                ((ButtonBase)(Button)target).Click += ComparisonOffset10BackButton_Click;
                break;
            case 82:
                ComparisonOffsetTextBox = (TextBox)target;
                ((UIElement)ComparisonOffsetTextBox).PreviewKeyDown += ComparisonOffsetTextBox_PreviewKeyDown;
                ((UIElement)ComparisonOffsetTextBox).LostKeyboardFocus += ComparisonOffsetTextBox_LostKeyboardFocus;
                break;
            case 83:
                ((ButtonBase)(Button)target).Click += ComparisonOffset10ForwardButton_Click;
                break;
            case 84:
                ((ButtonBase)(Button)target).Click += ComparisonOffsetFrameForwardButton_Click;
                break;
            case 85:
                ComparisonOffsetSummaryText = (TextBlock)target;
                break;
            case 86:
                ComparisonMetadataStatusText = (TextBlock)target;
                break;
            case 87:
                ComparisonDifferencesPanel = (StackPanel)target;
                break;
            case 88:
                ComparisonSyncStatusText = (TextBlock)target;
                break;
            case 89:
                IndicatorBox = (Border)target;
                break;
            case 90:
                IndicatorText = (TextBlock)target;
                break;
            case 91:
                OperationStatusPanel = (Border)target;
                break;
            case 92:
                OperationTitleText = (TextBlock)target;
                break;
            case 93:
                OperationDetailText = (TextBlock)target;
                break;
            case 94:
                CancelOperationButton = (Button)target;
                ((ButtonBase)CancelOperationButton).Click += CancelOperationButton_Click;
                break;
            case 95:
                OperationProgressBar = (ProgressBar)target;
                break;
            case 96:
                OperationProgressText = (TextBlock)target;
                break;
            case 97:
                CommandPaletteOverlay = (Border)target;
                break;
            case 98:
                CommandPalettePanel = (Border)target;
                break;
            case 99:
                ((ButtonBase)(Button)target).Click += CloseCommandPaletteButton_Click;
                break;
            case 100:
                CommandPaletteSearchBox = (TextBox)target;
                ((TextBoxBase)CommandPaletteSearchBox).TextChanged += CommandPaletteSearchBox_TextChanged;
                break;
            case 101:
                CommandPaletteResultsScroll = (ScrollViewer)target;
                break;
            case 102:
                CommandPaletteResultsPanel = (StackPanel)target;
                break;
            case 103:
                CommandPaletteEmptyPanel = (StackPanel)target;
                break;
            case 104:
                CommandPaletteStatusText = (TextBlock)target;
                break;
            case 105:
                FileInfoOverlay = (Border)target;
                break;
            case 106:
                FileInfoStatusText = (TextBlock)target;
                break;
            case 107:
                ((ButtonBase)(Button)target).Click += CloseFileInfoButton_Click;
                break;
            case 108:
                FileInfoRowsPanel = (StackPanel)target;
                break;
            case 109:
                FileInfoHintText = (TextBlock)target;
                break;
            case 110:
                PerformanceOverlay = (Border)target;
                break;
            case 111:
                ((ButtonBase)(Button)target).Click += ClosePerformanceButton_Click;
                break;
            case 112:
                PerformancePipelineText = (TextBlock)target;
                break;
            case 113:
                PerformanceSourceText = (TextBlock)target;
                break;
            case 114:
                PerformanceTimingText = (TextBlock)target;
                break;
            case 115:
                PerformanceSeekText = (TextBlock)target;
                break;
            case 116:
                PerformanceSyncText = (TextBlock)target;
                break;
            case 117:
                PerformanceRuntimeText = (TextBlock)target;
                break;
            case 118:
                PerformanceMemoryText = (TextBlock)target;
                break;
            case 119:
                ((ButtonBase)(Button)target).Click += CopyPerformanceSnapshotButton_Click;
                break;
            case 120:
                MarkerOverlay = (Border)target;
                break;
            case 121:
                MarkerFileText = (TextBlock)target;
                break;
            case 122:
                ((ButtonBase)(Button)target).Click += CloseMarkerOverlayButton_Click;
                break;
            case 123:
                QuickMarkerButton = (Button)target;
                ((ButtonBase)QuickMarkerButton).Click += QuickMarkerButton_Click;
                break;
            case 124:
                NoteMarkerButton = (Button)target;
                ((ButtonBase)NoteMarkerButton).Click += NoteMarkerButton_Click;
                break;
            case 125:
                MarkerCountText = (TextBlock)target;
                break;
            case 126:
                MarkerListPanel = (StackPanel)target;
                break;
            case 127:
                MarkerEmptyText = (TextBlock)target;
                break;
            case 128:
                ((ButtonBase)(Button)target).Click += CopyMarkerListButton_Click;
                break;
            case 129:
                ((ButtonBase)(Button)target).Click += ExportMarkersTxtButton_Click;
                break;
            case 130:
                ((ButtonBase)(Button)target).Click += ExportMarkersCsvButton_Click;
                break;
            case 131:
                MarkerPanelHintText = (TextBlock)target;
                break;
            case 132:
                MarkerEditorPanel = (Border)target;
                break;
            case 133:
                MarkerEditorTitleText = (TextBlock)target;
                break;
            case 134:
                MarkerEditorTimeText = (TextBlock)target;
                break;
            case 135:
                MarkerNoteTextBox = (TextBox)target;
                break;
            case 136:
                ((ButtonBase)(Button)target).Click += CancelMarkerEditorButton_Click;
                break;
            case 137:
                ((ButtonBase)(Button)target).Click += SaveMarkerEditorButton_Click;
                break;
            case 138:
                HelpOverlay = (Border)target;
                ((UIElement)HelpOverlay).MouseDown += HelpOverlay_MouseDown;
                break;
            case 139:
                HelpPanel = (ScrollViewer)target;
                break;
            case 140:
                HelpText = (TextBlock)target;
                break;
            case 141:
                SettingsOverlay = (Border)target;
                ((UIElement)SettingsOverlay).MouseLeftButtonDown += SettingsOverlay_MouseLeftButtonDown;
                break;
            case 142:
                SettingsPanel = (Border)target;
                break;
            case 143:
                CloseSettingsButton = (Button)target;
                ((ButtonBase)CloseSettingsButton).Click += CloseSettingsButton_Click;
                break;
            case 144:
                ProActivationGateNotice = (Border)target;
                break;
            case 145:
                ProActivationGateTitle = (TextBlock)target;
                break;
            case 146:
                ProActivationGateText = (TextBlock)target;
                break;
            case 147:
                LanguageOptionsPanel = (UniformGrid)target;
                break;
            case 148:
                InterfaceScale100Radio = (RadioButton)target;
                ((ToggleButton)InterfaceScale100Radio).Checked += InterfaceScaleRadio_Checked;
                break;
            case 149:
                InterfaceScale125Radio = (RadioButton)target;
                ((ToggleButton)InterfaceScale125Radio).Checked += InterfaceScaleRadio_Checked;
                break;
            case 150:
                InterfaceScale150Radio = (RadioButton)target;
                ((ToggleButton)InterfaceScale150Radio).Checked += InterfaceScaleRadio_Checked;
                break;
            case 151:
                InterfaceScale175Radio = (RadioButton)target;
                ((ToggleButton)InterfaceScale175Radio).Checked += InterfaceScaleRadio_Checked;
                break;
            case 152:
                AccountHeading = (TextBlock)target;
                break;
            case 153:
                AccountCard = (Border)target;
                break;
            case 154:
                AccountStatusDot = (Ellipse)target;
                break;
            case 155:
                AccountStatusText = (TextBlock)target;
                break;
            case 156:
                AccountIdentityText = (TextBlock)target;
                break;
            case 157:
                AccountLicenseText = (TextBlock)target;
                break;
            case 158:
                AccountDeviceText = (TextBlock)target;
                break;
            case 159:
                AccountSyncText = (TextBlock)target;
                break;
            case 160:
                AccountErrorText = (TextBlock)target;
                break;
            case 161:
                AccountAuthorizationPanel = (Border)target;
                break;
            case 162:
                AccountUserCodeText = (TextBlock)target;
                break;
            case 163:
                AccountCodeExpiryText = (TextBlock)target;
                break;
            case 164:
                AccountCopyCodeButton = (Button)target;
                ((ButtonBase)AccountCopyCodeButton).Click += AccountCopyCodeButton_Click;
                break;
            case 165:
                AccountSignInButton = (Button)target;
                ((ButtonBase)AccountSignInButton).Click += AccountSignInButton_Click;
                break;
            case 166:
                AccountCancelButton = (Button)target;
                ((ButtonBase)AccountCancelButton).Click += AccountCancelButton_Click;
                break;
            case 167:
                AccountRetryButton = (Button)target;
                ((ButtonBase)AccountRetryButton).Click += AccountRetryButton_Click;
                break;
            case 168:
                AccountManageButton = (Button)target;
                ((ButtonBase)AccountManageButton).Click += AccountManageButton_Click;
                break;
            case 169:
                AccountDeactivateButton = (Button)target;
                ((ButtonBase)AccountDeactivateButton).Click += AccountDeactivateButton_Click;
                break;
            case 170:
                AccountSignOutButton = (Button)target;
                ((ButtonBase)AccountSignOutButton).Click += AccountSignOutButton_Click;
                break;
            case 171:
                AccountExitButton = (Button)target;
                ((ButtonBase)AccountExitButton).Click += AccountExitButton_Click;
                break;
            case 172:
                ((ButtonBase)(Button)target).Click += OpenKeyBindingsButton_Click;
                break;
            case 173:
                UpdateStatusText = (TextBlock)target;
                break;
            case 174:
                UpdateDetailsText = (TextBlock)target;
                break;
            case 175:
                UpdateStableRadio = (RadioButton)target;
                ((ToggleButton)UpdateStableRadio).Checked += UpdateChannelRadio_Checked;
                break;
            case 176:
                UpdateBetaRadio = (RadioButton)target;
                ((ToggleButton)UpdateBetaRadio).Checked += UpdateChannelRadio_Checked;
                break;
            case 177:
                UpdateCheckButton = (Button)target;
                ((ButtonBase)UpdateCheckButton).Click += UpdateCheckButton_Click;
                break;
            case 178:
                UpdateInstallButton = (Button)target;
                ((ButtonBase)UpdateInstallButton).Click += UpdateInstallButton_Click;
                break;
            case 179:
                UpdateCancelButton = (Button)target;
                ((ButtonBase)UpdateCancelButton).Click += UpdateCancelButton_Click;
                break;
            case 180:
                ResumeAutomaticRadio = (RadioButton)target;
                ((ToggleButton)ResumeAutomaticRadio).Checked += ResumeModeRadio_Checked;
                break;
            case 181:
                ResumeAskRadio = (RadioButton)target;
                ((ToggleButton)ResumeAskRadio).Checked += ResumeModeRadio_Checked;
                break;
            case 182:
                ResumeAlwaysStartRadio = (RadioButton)target;
                ((ToggleButton)ResumeAlwaysStartRadio).Checked += ResumeModeRadio_Checked;
                break;
            case 183:
                ResumeDisabledRadio = (RadioButton)target;
                ((ToggleButton)ResumeDisabledRadio).Checked += ResumeModeRadio_Checked;
                break;
            case 184:
                SavedPositionsText = (TextBlock)target;
                break;
            case 185:
                ((ButtonBase)(Button)target).Click += ClearSavedPositionsButton_Click;
                break;
            case 186:
                SmoothHighResolutionPlaybackCheckBox = (CheckBox)target;
                ((ToggleButton)SmoothHighResolutionPlaybackCheckBox).Checked += SmoothHighResolutionPlaybackChanged;
                ((ToggleButton)SmoothHighResolutionPlaybackCheckBox).Unchecked += SmoothHighResolutionPlaybackChanged;
                break;
            case 187:
                SeekPreviewFastRadio = (RadioButton)target;
                ((ToggleButton)SeekPreviewFastRadio).Checked += SeekPreviewQualityRadio_Checked;
                break;
            case 188:
                SeekPreviewSourceRadio = (RadioButton)target;
                ((ToggleButton)SeekPreviewSourceRadio).Checked += SeekPreviewQualityRadio_Checked;
                break;
            case 189:
                VideoColorCard = (Border)target;
                break;
            case 190:
                VideoBrightnessValueText = (TextBlock)target;
                break;
            case 191:
                VideoBrightnessSlider = (Slider)target;
                ((RangeBase)VideoBrightnessSlider).ValueChanged += VideoBrightnessSlider_ValueChanged;
                break;
            case 192:
                ((ButtonBase)(Button)target).Click += ResetVideoBrightnessButton_Click;
                break;
            case 193:
                FrameCopyOriginalRadio = (RadioButton)target;
                ((ToggleButton)FrameCopyOriginalRadio).Checked += FrameCopyModeRadio_Checked;
                break;
            case 194:
                FrameCopyVisualRadio = (RadioButton)target;
                ((ToggleButton)FrameCopyVisualRadio).Checked += FrameCopyModeRadio_Checked;
                break;
            case 195:
                QuickScreenshotJpegRadio = (RadioButton)target;
                ((ToggleButton)QuickScreenshotJpegRadio).Checked += QuickScreenshotOptionChanged;
                break;
            case 196:
                QuickScreenshotPngRadio = (RadioButton)target;
                ((ToggleButton)QuickScreenshotPngRadio).Checked += QuickScreenshotOptionChanged;
                break;
            case 197:
                QuickScreenshotWebPRadio = (RadioButton)target;
                ((ToggleButton)QuickScreenshotWebPRadio).Checked += QuickScreenshotOptionChanged;
                break;
            case 198:
                QuickScreenshotTimecodeCheckBox = (CheckBox)target;
                ((ToggleButton)QuickScreenshotTimecodeCheckBox).Checked += QuickScreenshotOptionChanged;
                ((ToggleButton)QuickScreenshotTimecodeCheckBox).Unchecked += QuickScreenshotOptionChanged;
                break;
            case 199:
                QuickScreenshotFrameNumberCheckBox = (CheckBox)target;
                ((ToggleButton)QuickScreenshotFrameNumberCheckBox).Checked += QuickScreenshotOptionChanged;
                ((ToggleButton)QuickScreenshotFrameNumberCheckBox).Unchecked += QuickScreenshotOptionChanged;
                break;
            case 200:
                QuickScreenshotOpenFolderCheckBox = (CheckBox)target;
                ((ToggleButton)QuickScreenshotOpenFolderCheckBox).Checked += QuickScreenshotOptionChanged;
                ((ToggleButton)QuickScreenshotOpenFolderCheckBox).Unchecked += QuickScreenshotOptionChanged;
                break;
            case 201:
                AutoAdvanceAfterFileActionCheckBox = (CheckBox)target;
                ((ToggleButton)AutoAdvanceAfterFileActionCheckBox).Checked += AutoAdvanceAfterFileActionChanged;
                ((ToggleButton)AutoAdvanceAfterFileActionCheckBox).Unchecked += AutoAdvanceAfterFileActionChanged;
                break;
            case 202:
                ActionFolderOneText = (TextBlock)target;
                break;
            case 203:
                ((ButtonBase)(Button)target).Click += ChooseActionFolderButton_Click;
                break;
            case 204:
                ((ButtonBase)(Button)target).Click += ClearActionFolderButton_Click;
                break;
            case 205:
                ActionFolderTwoText = (TextBlock)target;
                break;
            case 206:
                ((ButtonBase)(Button)target).Click += ChooseActionFolderButton_Click;
                break;
            case 207:
                ((ButtonBase)(Button)target).Click += ClearActionFolderButton_Click;
                break;
            case 208:
                PerformanceCard = (Border)target;
                break;
            case 209:
                PerformanceButton = (Button)target;
                ((ButtonBase)PerformanceButton).Click += PerformanceButton_Click;
                break;
            case 210:
                InterfaceSafetyText = (TextBlock)target;
                break;
            case 211:
                DiagnosticsHeading = (TextBlock)target;
                break;
            case 212:
                DiagnosticsCard = (Border)target;
                break;
            case 213:
                DiagnosticsStatusText = (TextBlock)target;
                break;
            case 214:
                DiagnosticsSendButton = (Button)target;
                ((ButtonBase)DiagnosticsSendButton).Click += DiagnosticsSendButton_Click;
                break;
            case 215:
                DiagnosticsCancelButton = (Button)target;
                ((ButtonBase)DiagnosticsCancelButton).Click += DiagnosticsCancelButton_Click;
                break;
            case 216:
                AppVersionText = (TextBlock)target;
                break;
            case 217:
                RenameFileOverlay = (Border)target;
                break;
            case 218:
                RenameFilePanel = (Border)target;
                break;
            case 219:
                RenameFileNameTextBox = (TextBox)target;
                break;
            case 220:
                RenameFileExtensionText = (TextBlock)target;
                break;
            case 221:
                RenameFileErrorText = (TextBlock)target;
                break;
            case 222:
                ((ButtonBase)(Button)target).Click += CancelRenameFileButton_Click;
                break;
            case 223:
                ((ButtonBase)(Button)target).Click += ConfirmRenameFileButton_Click;
                break;
            case 224:
                KeyBindingsOverlay = (Border)target;
                break;
            case 225:
                KeyBindingsPanel = (Border)target;
                break;
            case 226:
                KeyBindingPresetText = (TextBlock)target;
                break;
            case 227:
                ((ButtonBase)(Button)target).Click += CloseKeyBindingsButton_Click;
                break;
            case 228:
                ((ButtonBase)(Button)target).Click += ApplyDefaultBindingsButton_Click;
                break;
            case 229:
                ((ButtonBase)(Button)target).Click += ApplyMinimalBindingsButton_Click;
                break;
            case 230:
                ((ButtonBase)(Button)target).Click += ApplyVlcLikeBindingsButton_Click;
                break;
            case 231:
                ((ButtonBase)(Button)target).Click += ApplyEditingBindingsButton_Click;
                break;
            case 232:
                MyBindingPresetButton = (Button)target;
                ((ButtonBase)MyBindingPresetButton).Click += ApplyMyBindingsButton_Click;
                break;
            case 233:
                ((ButtonBase)(Button)target).Click += SaveMyBindingsButton_Click;
                break;
            case 234:
                ((ButtonBase)(Button)target).Click += ResetAllBindingsButton_Click;
                break;
            case 235:
                ((ButtonBase)(Button)target).Click += ImportBindingsButton_Click;
                break;
            case 236:
                ((ButtonBase)(Button)target).Click += ExportBindingsButton_Click;
                break;
            case 237:
                KeyBindingsScrollViewer = (ScrollViewer)target;
                break;
            case 238:
                KeyBindingsListPanel = (StackPanel)target;
                break;
            case 239:
                BindingCaptureHint = (Border)target;
                break;
            case 240:
                BindingCaptureText = (TextBlock)target;
                break;
            case 241:
                BindingConflictPanel = (Border)target;
                break;
            case 242:
                BindingConflictText = (TextBlock)target;
                break;
            case 243:
                ((ButtonBase)(Button)target).Click += CancelBindingConflictButton_Click;
                break;
            case 244:
                ReplaceBindingConflictButton = (Button)target;
                ((ButtonBase)ReplaceBindingConflictButton).Click += ReplaceBindingConflictButton_Click;
                break;
            case 245:
                SwapBindingConflictButton = (Button)target;
                ((ButtonBase)SwapBindingConflictButton).Click += SwapBindingConflictButton_Click;
                break;
            case 246:
                BindingConflictSafetyText = (TextBlock)target;
                break;
            case 247:
                ClipExportOverlay = (Border)target;
                break;
            case 248:
                ClipExportPanel = (Border)target;
                break;
            case 249:
                ClipExportRangeText = (TextBlock)target;
                break;
            case 250:
                ((ButtonBase)(Button)target).Click += CloseClipExportButton_Click;
                break;
            case 251:
                ClipNameTextBox = (TextBox)target;
                break;
            case 252:
                ClipFolderTextBox = (TextBox)target;
                break;
            case 253:
                ((ButtonBase)(Button)target).Click += BrowseClipFolderButton_Click;
                break;
            case 254:
                ClipMp4Radio = (RadioButton)target;
                break;
            case 255:
                ClipMkvRadio = (RadioButton)target;
                break;
            case 256:
                ClipCopyRadio = (RadioButton)target;
                ((ToggleButton)ClipCopyRadio).Checked += ClipTargetSizeOptionChanged;
                break;
            case 257:
                ClipExactRadio = (RadioButton)target;
                ((ToggleButton)ClipExactRadio).Checked += ClipTargetSizeOptionChanged;
                break;
            case 258:
                ClipTargetSizeCheckBox = (CheckBox)target;
                ((ToggleButton)ClipTargetSizeCheckBox).Checked += ClipTargetSizeOptionChanged;
                ((ToggleButton)ClipTargetSizeCheckBox).Unchecked += ClipTargetSizeOptionChanged;
                break;
            case 259:
                ClipTargetSizePanel = (Grid)target;
                break;
            case 260:
                ClipTargetSizeTextBox = (TextBox)target;
                ((TextBoxBase)ClipTargetSizeTextBox).TextChanged += ClipTargetSizeTextChanged;
                break;
            case 261:
                ClipEstimatedSizeText = (TextBlock)target;
                break;
            case 262:
                ClipOpenFolderAfterExportCheckBox = (CheckBox)target;
                break;
            case 263:
                ClipExportQuickHintText = (TextBlock)target;
                break;
            case 264:
                ((ButtonBase)(Button)target).Click += CloseClipExportButton_Click;
                break;
            case 265:
                ClipExportStartButton = (Button)target;
                ((ButtonBase)ClipExportStartButton).Click += ExportClipButton_Click;
                break;
            case 266:
                FrameExportOverlay = (Border)target;
                break;
            case 267:
                FrameExportPanel = (Border)target;
                break;
            case 268:
                ((ButtonBase)(Button)target).Click += CloseFrameExportButton_Click;
                break;
            case 269:
                FrameExportFolderTextBox = (TextBox)target;
                ((TextBoxBase)FrameExportFolderTextBox).TextChanged += FrameExportOptionChanged;
                break;
            case 270:
                ((ButtonBase)(Button)target).Click += BrowseFrameExportFolderButton_Click;
                break;
            case 271:
                FrameExportTemplateTextBox = (TextBox)target;
                ((TextBoxBase)FrameExportTemplateTextBox).TextChanged += FrameExportOptionChanged;
                break;
            case 272:
                FrameExportPngRadio = (RadioButton)target;
                ((ToggleButton)FrameExportPngRadio).Checked += FrameExportOptionChanged;
                break;
            case 273:
                FrameExportJpegRadio = (RadioButton)target;
                ((ToggleButton)FrameExportJpegRadio).Checked += FrameExportOptionChanged;
                break;
            case 274:
                FrameExportWebPRadio = (RadioButton)target;
                ((ToggleButton)FrameExportWebPRadio).Checked += FrameExportOptionChanged;
                break;
            case 275:
                FrameExportCurrentRadio = (RadioButton)target;
                ((ToggleButton)FrameExportCurrentRadio).Checked += FrameExportOptionChanged;
                break;
            case 276:
                FrameExportIntervalRadio = (RadioButton)target;
                ((ToggleButton)FrameExportIntervalRadio).Checked += FrameExportOptionChanged;
                break;
            case 277:
                FrameExportCountRadio = (RadioButton)target;
                ((ToggleButton)FrameExportCountRadio).Checked += FrameExportOptionChanged;
                break;
            case 278:
                FrameExportContactRadio = (RadioButton)target;
                ((ToggleButton)FrameExportContactRadio).Checked += FrameExportOptionChanged;
                break;
            case 279:
                FrameExportIntervalPanel = (StackPanel)target;
                break;
            case 280:
                FrameExportIntervalTextBox = (TextBox)target;
                ((TextBoxBase)FrameExportIntervalTextBox).TextChanged += FrameExportOptionChanged;
                break;
            case 281:
                FrameExportCountPanel = (StackPanel)target;
                break;
            case 282:
                FrameExportCountTextBox = (TextBox)target;
                ((TextBoxBase)FrameExportCountTextBox).TextChanged += FrameExportOptionChanged;
                break;
            case 283:
                FrameExportColumnsPanel = (StackPanel)target;
                break;
            case 284:
                FrameExportColumnsTextBox = (TextBox)target;
                ((TextBoxBase)FrameExportColumnsTextBox).TextChanged += FrameExportOptionChanged;
                break;
            case 285:
                FrameExportUseABCheckBox = (CheckBox)target;
                ((ToggleButton)FrameExportUseABCheckBox).Checked += FrameExportOptionChanged;
                ((ToggleButton)FrameExportUseABCheckBox).Unchecked += FrameExportOptionChanged;
                break;
            case 286:
                FrameExportTimecodeCheckBox = (CheckBox)target;
                ((ToggleButton)FrameExportTimecodeCheckBox).Checked += FrameExportOptionChanged;
                ((ToggleButton)FrameExportTimecodeCheckBox).Unchecked += FrameExportOptionChanged;
                break;
            case 287:
                FrameExportFrameNumberCheckBox = (CheckBox)target;
                ((ToggleButton)FrameExportFrameNumberCheckBox).Checked += FrameExportOptionChanged;
                ((ToggleButton)FrameExportFrameNumberCheckBox).Unchecked += FrameExportOptionChanged;
                break;
            case 288:
                FrameExportOpenFolderCheckBox = (CheckBox)target;
                ((ToggleButton)FrameExportOpenFolderCheckBox).Checked += FrameExportOptionChanged;
                ((ToggleButton)FrameExportOpenFolderCheckBox).Unchecked += FrameExportOptionChanged;
                break;
            case 289:
                FrameExportEstimateText = (TextBlock)target;
                break;
            case 290:
                FrameExportValidationText = (TextBlock)target;
                break;
            case 291:
                ((ButtonBase)(Button)target).Click += CloseFrameExportButton_Click;
                break;
            case 292:
                FrameExportStartButton = (Button)target;
                ((ButtonBase)FrameExportStartButton).Click += StartFrameExportButton_Click;
                break;
            case 293:
                SubtitleOverlay = (Border)target;
                break;
            case 294:
                ((ButtonBase)(Button)target).Click += CloseSubtitleOverlayButton_Click;
                break;
            case 295:
                SubtitleStatusText = (TextBlock)target;
                break;
            case 296:
                ((ButtonBase)(Button)target).Click += OpenSubtitleFileButton_Click;
                break;
            case 297:
                ((ButtonBase)(Button)target).Click += FindSidecarSubtitleButton_Click;
                break;
            case 298:
                SubtitleEnabledButton = (Button)target;
                ((ButtonBase)SubtitleEnabledButton).Click += ToggleSubtitlesButton_Click;
                break;
            case 299:
                SubtitleTrackListPanel = (StackPanel)target;
                break;
            case 300:
                SubtitleDelayText = (TextBlock)target;
                break;
            case 301:
                ((ButtonBase)(Button)target).Click += SubtitleDelayMinusButton_Click;
                break;
            case 302:
                ((ButtonBase)(Button)target).Click += SubtitleDelayResetButton_Click;
                break;
            case 303:
                ((ButtonBase)(Button)target).Click += SubtitleDelayPlusButton_Click;
                break;
            case 304:
                AudioTrackOverlay = (Border)target;
                break;
            case 305:
                AudioTrackHintText = (TextBlock)target;
                break;
            case 306:
                ((ButtonBase)(Button)target).Click += CloseAudioTrackOverlayButton_Click;
                break;
            case 307:
                AudioTrackListPanel = (StackPanel)target;
                break;
            case 308:
                BottomPanel = (Border)target;
                break;
            case 309:
                VideoNameText = (TextBlock)target;
                break;
            case 310:
                ((ButtonBase)(Button)target).Click += Back10Button_Click;
                break;
            case 311:
                PlayPauseButton = (Button)target;
                ((ButtonBase)PlayPauseButton).Click += PlayPauseButton_Click;
                break;
            case 312:
                PlayReadyIcon = (Grid)target;
                break;
            case 313:
                PauseReadyIcon = (Grid)target;
                break;
            case 314:
                PlayPauseGlyph = (TextBlock)target;
                break;
            case 315:
                ((ButtonBase)(Button)target).Click += Forward10Button_Click;
                break;
            case 316:
                SubtitleButton = (Button)target;
                ((ButtonBase)SubtitleButton).Click += SubtitleButton_Click;
                break;
            case 317:
                AudioTrackButton = (Button)target;
                ((ButtonBase)AudioTrackButton).Click += AudioTrackButton_Click;
                break;
            case 318:
                AudioTrackButtonText = (TextBlock)target;
                break;
            case 319:
                LoopButton = (Button)target;
                ((ButtonBase)LoopButton).Click += LoopButton_Click;
                break;
            case 320:
                FullButton = (Button)target;
                ((ButtonBase)FullButton).Click += FullButton_Click;
                break;
            case 321:
                CurrentTimeText = (TextBlock)target;
                break;
            case 322:
                TimelineCanvas = (Canvas)target;
                ((FrameworkElement)TimelineCanvas).SizeChanged += TimelineCanvas_SizeChanged;
                ((UIElement)TimelineCanvas).PreviewMouseLeftButtonDown += TimelineCanvas_PreviewMouseLeftButtonDown;
                ((UIElement)TimelineCanvas).PreviewMouseMove += TimelineCanvas_MouseMove;
                ((UIElement)TimelineCanvas).PreviewMouseLeftButtonUp += TimelineCanvas_MouseLeftButtonUp;
                ((UIElement)TimelineCanvas).LostMouseCapture += TimelineCanvas_LostMouseCapture;
                break;
            case 323:
                TimelineHitArea = (Rectangle)target;
                break;
            case 324:
                TimelineBase = (Border)target;
                break;
            case 325:
                TimelineProgress = (Border)target;
                break;
            case 326:
                ABSelectionRange = (Border)target;
                break;
            case 327:
                MarkerTickLayer = (Canvas)target;
                break;
            case 328:
                ProgressThumb = (Thumb)target;
                break;
            case 329:
                AThumb = (Thumb)target;
                break;
            case 330:
                BThumb = (Thumb)target;
                break;
            case 331:
                TotalTimeText = (TextBlock)target;
                break;
            case 332:
                VolumeSlider = (Slider)target;
                ((RangeBase)VolumeSlider).ValueChanged += VolumeSlider_ValueChanged;
                break;
            case 333:
                ABStatusPanel = (Border)target;
                break;
            case 334:
                ABStatusText = (TextBlock)target;
                break;
            case 335:
                JumpToAButton = (Button)target;
                ((ButtonBase)JumpToAButton).Click += JumpToAButton_Click;
                break;
            case 336:
                JumpToBButton = (Button)target;
                ((ButtonBase)JumpToBButton).Click += JumpToBButton_Click;
                break;
            case 337:
                ClearAButton = (Button)target;
                ((ButtonBase)ClearAButton).Click += ClearAButton_Click;
                break;
            case 338:
                ClearBButton = (Button)target;
                ((ButtonBase)ClearBButton).Click += ClearBButton_Click;
                break;
            case 339:
                ((ButtonBase)(Button)target).Click += ClearABButton_Click;
                break;
            case 340:
                ClipQuickSaveButton = (Button)target;
                ((ButtonBase)ClipQuickSaveButton).Click += QuickSaveABButton_Click;
                break;
            case 341:
                ClipAdvancedSaveButton = (Button)target;
                ((ButtonBase)ClipAdvancedSaveButton).Click += AdvancedSaveABButton_Click;
                break;
            default:
                _contentLoaded = true;
                break;
        }
    }
}

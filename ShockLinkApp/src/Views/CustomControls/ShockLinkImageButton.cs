/*
 * An image button with selected, awaited and normal states, each shown by its own image source,
 * that passes taps and long presses on to bound commands. The constructor hooks up the Clicked
 * event and a LongPressEffect, which lead into RunOnClickAction and RunOnLongPressAction. Those
 * two read the state flags, run ClickCommand with CommandParameter or LongPressCommand with the
 * button, and play a short shrink-and-restore animation. Setting Selected or Awaited through its
 * property swaps Source on the main thread. Selecting also writes the button into the two-way
 * CurrentButton, so bound code can see which button is active.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Zalrevel.Ble.ServiceDefinitions;
using ShockLinkApp.Views.CustomControls.Effects;

namespace ShockLinkApp.Views.CustomControls
{
	public class ShockLinkImageButton : ImageButton
	{
        #region Fields

        #region Bindable  Properties 
        /// <summary>
        /// RunOnClickAction runs this command with this control's CommandParameter value, not with
        /// the button itself.
        /// </summary>
        public static readonly BindableProperty ClickCommandProperty =
			BindableProperty.Create("ClickCommand", typeof(ICommand), typeof(ShockLinkImageButton), null,
				BindingMode.OneWay);

		/// <summary>
		/// Runs with the button itself as its parameter, and only when EnableLongPress is true and
		/// Selected is false.
		/// </summary>
		public static readonly BindableProperty LongPressCommandProperty =
			BindableProperty.Create("LongPressCommand", typeof(ICommand), typeof(ShockLinkImageButton), null,
				BindingMode.OneWay);

		/// <summary>
		/// Has the same name as ImageButton's own CommandParameter, so it hides it. Initialize sets
		/// the base one to the button, while this one carries the bound value used by ClickCommand.
		/// </summary>
		public static readonly BindableProperty CommandParameterProperty =
			BindableProperty.Create("CommandParameter", typeof(object), typeof(ShockLinkImageButton), null, BindingMode.OneWay, propertyChanged: OnCommandParameterChanged);

		public static readonly BindableProperty SelectedProperty = BindableProperty.Create("Selected", typeof(bool),
			typeof(ShockLinkImageButton), null, BindingMode.OneWay);

		public static readonly BindableProperty AwaitedProperty = BindableProperty.Create("Awaited", typeof(bool),
			typeof(ShockLinkImageButton), null, BindingMode.OneWay);

		public static readonly BindableProperty SelectedStateImageProperty =
			BindableProperty.Create("SelectedStateImage", typeof(ImageSource), typeof(ShockLinkImageButton), null,
				BindingMode.OneWay);

		public static readonly BindableProperty AwaitedStateImageProperty =
			BindableProperty.Create("AwaitedStateImage", typeof(ImageSource), typeof(ShockLinkImageButton), null,
				BindingMode.OneWay);

		public static readonly BindableProperty NonSelectedStateImageProperty =
			BindableProperty.Create("NonSelectedStateImage", typeof(ImageSource), typeof(ShockLinkImageButton), null,
				BindingMode.OneWay);

		/// <summary>
		/// When false (the default), a tap on a selected button still runs ClickCommand but skips
		/// the shrink animation.
		/// </summary>
		public static readonly BindableProperty EnabledClickOnSelectedProperty =
			BindableProperty.Create("EnabledClickOnSelected", typeof(bool), typeof(ShockLinkImageButton), false,
				BindingMode.OneWay);

		/// <summary>
		/// Defaults to true. When false, RunOnLongPressAction returns before touching Awaited or
		/// running LongPressCommand.
		/// </summary>
		public static readonly BindableProperty EnableLongPressProperty =
			BindableProperty.Create("EnableLongPress", typeof(bool), typeof(ShockLinkImageButton), true,
				BindingMode.OneWay);

		public static readonly BindableProperty RhythmProperty = BindableProperty.Create("Rhythm",
			typeof(ShockLinkEcgRhythms), typeof(ShockLinkImageButton), null, BindingMode.OneWay);

		public static readonly BindableProperty EnabledPadsProperty = BindableProperty.Create("EnabledPads",
			typeof(bool), typeof(ShockLinkImageButton), false, BindingMode.OneWay);

		public static readonly BindableProperty PadsStateProperty = BindableProperty.Create("PadsState",
			typeof(OverridePadsEnum), typeof(ShockLinkImageButton), null, BindingMode.OneWay);

		public static readonly BindableProperty ScenarioIdProperty = BindableProperty.Create("ScenarioId",
			typeof(ScenarioEnum), typeof(ShockLinkImageButton), default(ScenarioEnum), BindingMode.OneWay);

		/// <summary>
		/// The only two-way property. The Selected setter and the ShouldEnableScenario,
		/// ShouldEnablePads and IsDefaultRhythm setters write this button here, and a two-way
		/// binding pushes the value back to its source.
		/// </summary>
		public static readonly BindableProperty CurrentButtonProperty = BindableProperty.Create("CurrentButton",
			typeof(ShockLinkImageButton), typeof(ShockLinkImageButton), null, BindingMode.TwoWay);

		public static readonly BindableProperty ShouldEnableScenarioProperty =
			BindableProperty.Create("ShouldEnableScenario", typeof(bool), typeof(ShockLinkImageButton), false, BindingMode.OneWay);

		public static readonly BindableProperty ShouldEnablePadsProperty = BindableProperty.Create("ShouldEnablePads",
			typeof(bool), typeof(ShockLinkImageButton), false, BindingMode.OneWay);

		public static readonly BindableProperty IsDefaultRhythmProperty =
			BindableProperty.Create("IsDefaultRhythm", typeof(bool), typeof(ShockLinkImageButton), false, BindingMode.OneWay);
		public static readonly BindableProperty IsDefaultArtifactProperty =
			BindableProperty.Create("IsDefaultArtifact", typeof(bool), typeof(ShockLinkImageButton), false, BindingMode.OneWay);
		public static readonly BindableProperty TextProperty =
			BindableProperty.Create("Text", typeof(object), typeof(ShockLinkImageButton), null, BindingMode.OneWay);
		public static readonly BindableProperty TextColorProperty =
			BindableProperty.Create("TextColor", typeof(Color), typeof(ShockLinkImageButton), Color.Default, BindingMode.OneWay);
		public static readonly BindableProperty IconSourceTextProperty =
			BindableProperty.Create("IconSourceText", typeof(string), typeof(ShockLinkImageButton), null, BindingMode.OneWay);
		public static readonly BindableProperty IconSourceFontFamilyProperty =
			BindableProperty.Create("IconSourceFontFamily", typeof(string), typeof(ShockLinkImageButton), null, BindingMode.OneWay);
		public static readonly BindableProperty AnimationTagProperty =
			BindableProperty.Create("AnimationTag", typeof(string), typeof(ShockLinkImageButton), null, BindingMode.OneWay);

		#endregion

		#endregion 

		#region Properties 

		public bool EnabledPads
		{
			get { return (bool)GetValue(EnabledPadsProperty); }
			set { SetValue(EnabledPadsProperty, value); }
		}

		public OverridePadsEnum PadsState
		{
			get { return (OverridePadsEnum)GetValue(PadsStateProperty); }
			set { SetValue(PadsStateProperty, value); }
		}

		public ShockLinkEcgRhythms Rhythm
		{
			get { return (ShockLinkEcgRhythms)GetValue(RhythmProperty); }
			set { SetValue(RhythmProperty, value); }
		}

		public ScenarioEnum ScenarioId
		{
			get { return (ScenarioEnum)GetValue(ScenarioIdProperty); }
			set { SetValue(ScenarioIdProperty, value); }
		}

		public ICommand ClickCommand
		{
			get { return (ICommand)GetValue(ClickCommandProperty); }
			set { SetValue(ClickCommandProperty, value); }
		}

		public ICommand LongPressCommand
		{
			get { return (ICommand)GetValue(LongPressCommandProperty); }
			set { SetValue(LongPressCommandProperty, value); }
		}

		public object CommandParameter
		{
			get { return GetValue(CommandParameterProperty); }
			set { SetValue(CommandParameterProperty, value); }
		}

		public bool EnabledClickOnSelected
		{
			get { return (bool)GetValue(EnabledClickOnSelectedProperty); }
			set { SetValue(EnabledClickOnSelectedProperty, value); }
		}

		public bool EnableLongPress
		{
			get { return (bool)GetValue(EnableLongPressProperty); }
			set { SetValue(EnableLongPressProperty, value); }
		}

		public bool Selected
		{
			get { return (bool)GetValue(SelectedProperty); }
			// The image change is queued to the main thread because it touches the view. The
			// lambda captures value, so the image matches the value being set. Setting false
			// leaves CurrentButton as it was.
			set
			{
				SetValue(SelectedProperty, value);
				MainThread.BeginInvokeOnMainThread(() =>
				{
					if (Equals(value, true))
					{
						CurrentButton = this;
					}
					Source = Equals(value, true) ? SelectedStateImage : NonSelectedStateImage;
				});
			}
		}

		public bool ShouldEnableScenario
		{
			get { return (bool)GetValue(ShouldEnableScenarioProperty); }
			// Unlike Selected, this marks the button as CurrentButton even when value is false,
			// then copies value into Selected, which swaps the image. A binding that updates this
			// property calls SetValue directly and skips these extra steps.
			set
			{
				SetValue(ShouldEnableScenarioProperty, value);
				CurrentButton = this;
				Selected = value;
			}
		}

		public bool ShouldEnablePads
		{
			get { return (bool)GetValue(ShouldEnablePadsProperty); }
			set
			{
				// Same steps as ShouldEnableScenario: CurrentButton is set to this for both true
				// and false, then Selected follows value.
				SetValue(ShouldEnablePadsProperty, value);
				CurrentButton = this;
				Selected = value;
			}
		}

		public bool IsDefaultRhythm
		{
			get { return (bool)GetValue(IsDefaultRhythmProperty); }
			set
			{
				// Same steps as ShouldEnableScenario: CurrentButton is set to this for both true
				// and false, then Selected follows value.
				SetValue(IsDefaultRhythmProperty, value);
				CurrentButton = this;
				Selected = value;
			}
		}

		public ShockLinkImageButton CurrentButton
		{
			get { return (ShockLinkImageButton)GetValue(CurrentButtonProperty); }
			set { SetValue(CurrentButtonProperty, value); }
		}

		public bool Awaited
		{
			get { return (bool)GetValue(AwaitedProperty); }
			set
			{
				SetValue(AwaitedProperty, value);
				// Clearing Awaited always returns to NonSelectedStateImage, even on a button that
				// is selected.
				MainThread.BeginInvokeOnMainThread(() =>
				{
					Source = Equals(value, true) ? AwaitedStateImage : NonSelectedStateImage;
				});
			}
		}

		public ImageSource SelectedStateImage
		{
			get { return (ImageSource)GetValue(SelectedStateImageProperty); }
			set { SetValue(SelectedStateImageProperty, value); }
		}

		public ImageSource AwaitedStateImage
		{
			get { return (ImageSource)GetValue(AwaitedStateImageProperty); }
			set { SetValue(AwaitedStateImageProperty, value); }
		}

		public ImageSource NonSelectedStateImage
		{
			get { return (ImageSource)GetValue(NonSelectedStateImageProperty); }
			set { SetValue(NonSelectedStateImageProperty, value); }
		}

		public object Text
		{
			get { return GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public Color TextColor
		{
			get { return (Color)GetValue(TextColorProperty); }
			set { SetValue(TextColorProperty, value); }
		}

		public string IconSourceText
		{
			get { return (string)GetValue(IconSourceTextProperty); }
			set { SetValue(IconSourceTextProperty, value); }
		}

		public string IconSourceFontFamily
		{
			get { return (string)GetValue(IconSourceFontFamilyProperty); }
			set { SetValue(IconSourceFontFamilyProperty, value); }
		}

		public string AnimationTag
		{
			get { return (string)GetValue(AnimationTagProperty); }
			set { SetValue(AnimationTagProperty, value); }
		}
		#endregion

		#region Constructors 

		public ShockLinkImageButton()
		{
			Initialize();
		}

		#endregion Constructors

		#region Methods
		void Initialize()
		{
			BackgroundColor = Color.Transparent;
			// The button's commands get the button itself; its CommandParameter names what it stands for.
			base.CommandParameter = this;
			Clicked += OnClick;
			// The getter runs once here, so a single Command instance serves every long press. Its
			// lambda reads the flags at the moment of each press.
			Effects.Add(new LongPressEffect());
			LongPressEffect.SetCommand(this, RunOnLongPressAction);
		}


		/// <summary>
		/// A rhythm or a scenario given as the CommandParameter becomes the button's Rhythm or ScenarioId.
		/// </summary>
		static void OnCommandParameterChanged(BindableObject bindable, object oldValue, object newValue)
		{
			// Both checks run, and a value of any other type changes neither Rhythm nor
			// ScenarioId.
			if (newValue is ShockLinkEcgRhythms rhythm)
				((ShockLinkImageButton)bindable).Rhythm = rhythm;
			if (newValue is ScenarioEnum scenario)
				((ShockLinkImageButton)bindable).ScenarioId = scenario;
		}

		void OnClick(object sender, EventArgs e)
		{
			// The getter builds a new Command on every click. The sender is passed in, but the
			// lambda takes no parameter.
			RunOnClickAction.Execute(sender);
		}

		protected override void OnParentSet()
		{
			base.OnParentSet();
			// Sets the first image once the button gets a parent, since Source otherwise changes
			// only inside the Selected and Awaited setters.
			Source = Selected ? SelectedStateImage : NonSelectedStateImage;
		}
		#endregion

		#region Commands 

		//PressCommand
		public ICommand RunOnLongPressAction
		{
			get
			{
				return new Command(async () =>
				{
					if (!EnableLongPress)
					{
						return;
					}
					// For an unselected button, Awaited ends true after three writes (true, false,
					// true), and each write queues an image update; the last one shows
					// AwaitedStateImage. A selected button returns at the next check without
					// running anything.
					if (!Selected)
					{
						Awaited = true;
					}
					if (Selected)
					{
						return;
					}
					if (Awaited)
					{
						Awaited = false;
					}
					if (!Awaited)
					{
						Awaited = true;
					}
					// Runs before the animation starts, so the command does not wait for the
					// pulse.
					LongPressCommand?.Execute(this);
					// Shrinks to 80% over 50 ms, holds for 50 ms, then grows back to full size
					// over 50 ms.
					await this.ScaleTo(.8, 50, Easing.Linear);
					await Task.Delay(50);
					await this.ScaleTo(1, 50, Easing.Linear);

				});
			}
		}

		public ICommand RunOnClickAction
		{
			get
			{
				return new Command(async () =>
				{
					// A tap on an awaited button runs ClickCommand, then clears Awaited, which
					// queues the switch back to NonSelectedStateImage. No animation plays on this
					// path.
					if (Awaited)
					{
						ClickCommand?.Execute(CommandParameter);
						Awaited = false;
					}
					else
					{
						// Both branches run ClickCommand and differ only in whether the 90% pulse
						// plays. A selected button skips the pulse unless EnabledClickOnSelected
						// is true.
						if (Selected && !EnabledClickOnSelected)
						{
							ClickCommand?.Execute(CommandParameter);
						}
						else
						{
							ClickCommand?.Execute(CommandParameter);
							// Shrinks to 90% over 50 ms, holds for 50 ms, then returns to full
							// size over 50 ms, after ClickCommand has already run.
							await this.ScaleTo(.9, 50, Easing.Linear);
							await Task.Delay(50);
							await this.ScaleTo(1, 50, Easing.Linear);
						}
					}
				});
			}
		}

		#endregion
	}
}

#pragma warning disable 1591

namespace CalraTro
{
	/// <summary>
	///  All resource IDs for app development
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
	public partial class Resource
	{

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Array
		{
			public const int powerOffValue = 0x7F010000;
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Color
		{
			public const int capacity_line = 0x7F020000;
			public const int capacity_line_bright = 0x7F020001;
			public const int outercolor = 0x7F020002;
			public const int thermo_Background = 0x7F020003;
			public const int ThermoText = 0x7F020004;
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Drawable
		{
			public const int greencircle = 0x7F030000;
			public const int ic_bluetooth_black = 0x7F030001;
			public const int ic_bluetooth_grey = 0x7F030002;
			public const int ic_bluetooth_yellow = 0x7F030003;
			public const int ic_bolt_grey_24dp = 0x7F030004;
			public const int ic_flash_grey_24dp = 0x7F030005;
			public const int ic_info_grey_24dp = 0x7F030006;
			public const int ic_signal_cellular_connected_no_internet_0_bar_grey_24dp = 0x7F030007;
			public const int ic_trending_up_grey_24dp = 0x7F030008;
			public const int mainlayout_framewarning = 0x7F030009;
			public const int recphased = 0x7F03000A;
			public const int redcircle = 0x7F03000B;
			public const int status = 0x7F03000C;
		}

		/// <summary>
		///  Auto generated class to support Xamarin.Forms ResourceId for source code backwards compatibility.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Id
		{
			public const int absorberTemperatureMessage = 0x7F040000;
			public const int addSetPointButton = 0x7F040001;
			public const int autoActivate = 0x7F040002;
			public const int batteryTextView = 0x7F040003;
			public const int bottomLineView = 0x7F040004;
			public const int burstTime_column = 0x7F040005;
			public const int burstTimeTextView = 0x7F040006;
			public const int buttonHistory = 0x7F040007;
			public const int capacityLevelMessage = 0x7F040008;
			public const int capacityTextView = 0x7F040009;
			public const int capLevel1 = 0x7F04000A;
			public const int capLevel10 = 0x7F04000B;
			public const int capLevel2 = 0x7F04000C;
			public const int capLevel3 = 0x7F04000D;
			public const int capLevel4 = 0x7F04000E;
			public const int capLevel5 = 0x7F04000F;
			public const int capLevel6 = 0x7F040010;
			public const int capLevel7 = 0x7F040011;
			public const int capLevel8 = 0x7F040012;
			public const int capLevel9 = 0x7F040013;
			public const int clearSetPointsButton = 0x7F040014;
			public const int corrAveragePowerTextView = 0x7F040015;
			public const int corrBurstTimeTextView = 0x7F040016;
			public const int deviceNameTextView = 0x7F040017;
			public const int deviceSettingsLayout = 0x7F040018;
			public const int deviceTypeTextView = 0x7F040019;
			public const int enableBacklight = 0x7F04001A;
			public const int enableInterlock = 0x7F04001B;
			public const int enableLight = 0x7F04001C;
			public const int energyLargerMaxCapacityMessage = 0x7F04001D;
			public const int firmwareIndexTextView = 0x7F04001E;
			public const int firmwareReleaseTextView = 0x7F04001F;
			public const int gaugeThermometer = 0x7F040020;
			public const int iamgeView = 0x7F040021;
			public const int image = 0x7F040022;
			public const int included = 0x7F040023;
			public const int listView = 0x7F040024;
			public const int measuredEnergyTextView = 0x7F040025;
			public const int measurementTextView = 0x7F040026;
			public const int minimumEnergyMessage = 0x7F040027;
			public const int NumberOfPulses_column = 0x7F040028;
			public const int numberOfPulsesTextView = 0x7F040029;
			public const int peakPowerTextView = 0x7F04002A;
			public const int plotView = 0x7F04002B;
			public const int pointListView = 0x7F04002C;
			public const int power_column = 0x7F04002D;
			public const int removeSetPointButton = 0x7F04002E;
			public const int scanButton = 0x7F04002F;
			public const int sendUserparameter = 0x7F040030;
			public const int serialNumberTextView = 0x7F040031;
			public const int setpointindex_column = 0x7F040032;
			public const int setPointListView = 0x7F040033;
			public const int softwareVersionTextView = 0x7F040034;
			public const int statusImage = 0x7F040035;
			public const int tabLayout = 0x7F040036;
			public const int temperatureLayout = 0x7F040037;
			public const int temperatureTextView = 0x7F040038;
			public const int temperatureUnitTextView = 0x7F040039;
			public const int text = 0x7F04003A;
			public const int timeLightOff = 0x7F04003B;
			public const int timePowerOffSpinner = 0x7F04003C;
			public const int viewpager = 0x7F04003D;
			public const int xColumn = 0x7F04003E;
			public const int yColumn = 0x7F04003F;
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Layout
		{
			public const int activity_main = 0x7F050000;
			public const int frag_connection = 0x7F050001;
			public const int fragment_graph = 0x7F050002;
			public const int fragment_measurement_setpoint_row = 0x7F050003;
			public const int fragment_series = 0x7F050004;
			public const int fragment_status = 0x7F050005;
			public const int later_tab = 0x7F050006;
			public const int layout_progress_dialog = 0x7F050007;
			public const int list_item_count = 0x7F050008;
			public const int list_item_device = 0x7F050009;
			public const int main = 0x7F05000A;
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Menu
		{
			public const int menu = 0x7F060000;
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Mipmap
		{
			public const int ic_launcher = 0x7F070000;
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class String
		{
			public const int add_set_point = 0x7F080000;
			public const int app_name = 0x7F080001;
			public const int auto_activate = 0x7F080002;
			public const int availability_offline_warning = 0x7F080003;
			public const int clear_set_points = 0x7F080004;
			public const int connecting = 0x7F080005;
			public const int enable_backlight = 0x7F080006;
			public const int enable_interlock = 0x7F080007;
			public const int enable_light = 0x7F080008;
			public const int history = 0x7F080009;
			public const int measure_finished = 0x7F08000A;
			public const int measure_not_found = 0x7F08000B;
			public const int measure_running = 0x7F08000C;
			public const int remove_set_point = 0x7F08000D;
			public const int send = 0x7F08000E;
			public const int status_absorber_temperature = 0x7F08000F;
			public const int status_capacity_level = 0x7F080010;
			public const int status_energy_larger_max_capacity = 0x7F080011;
			public const int status_minimum_energy = 0x7F080012;
			public const int themeEntityChooseDialogConnect = 0x7F080013;
			public const int themeEntityChooseDialogDisconnect = 0x7F080014;
			public const int themeEntityChooseDialogReconnect = 0x7F080015;
			public const int themeEntityChooseDialogTitle = 0x7F080016;
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Style
		{
			public const int MyAppTheme = 0x7F090000;
		}
	}
}
#pragma warning restore 1591

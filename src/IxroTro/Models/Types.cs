/*
 * Plain data models for the UI. Form models carry DataAnnotations validation rules with Russian
 * messages, page models hold lists of hosts, journal records, licenses and profile settings, and a
 * few computed properties turn flags into display text. GetPeriodRange is the only method: it
 * works out a journal period in local time from today's date and the current moment, then converts
 * both ends to UTC.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IxroTro.Models
{
	/// <summary>
	/// Данные формы входа.
	/// </summary>
	public sealed class LoginFormModel
	{
		[Required(ErrorMessage = "Не указан Email")]
		public string Email { get; set; } = string.Empty;

		[Required(ErrorMessage = "Не указан пароль")]
		[DataType(DataType.Password)]
		public string Password { get; set; } = string.Empty;

		public string? ReturnUrl { get; set; }
	}

	/// <summary>
	/// Данные формы регистрации.
	/// </summary>
	public sealed class RegisterFormModel
	{
		[Required(ErrorMessage = "Не указан Email")]
		public string Email { get; set; } = string.Empty;

		[Required(ErrorMessage = "Не указан ник")]
		public string Nick { get; set; } = string.Empty;

		[Required(ErrorMessage = "Не указано имя")]
		public string Name { get; set; } = string.Empty;

		[Required(ErrorMessage = "Не указана фамилия")]
		public string LastName { get; set; } = string.Empty;

		[Required(ErrorMessage = "Не указан пароль")]
		[DataType(DataType.Password)]
		public string Password { get; set; } = string.Empty;

		/// <summary>
		/// ConfirmPassword has no Required attribute; Compare fails whenever its value differs from
		/// Password, including when only one of them is empty.
		/// </summary>
		[DataType(DataType.Password)]
		[Compare(nameof(Password), ErrorMessage = "Пароль введен неверно")]
		public string ConfirmPassword { get; set; } = string.Empty;
	}

	/// <summary>
	/// Модель страницы управления хостами.
	/// </summary>
	public sealed class HostPageModel
	{
		[DataType(DataType.Url)]
		public string HostNew { get; set; } = string.Empty;

		/// <summary>
		/// Access starts at 1, so a new host entry has that access value unless the page sets
		/// another.
		/// </summary>
		public int Access { get; set; } = 1;

		public List<HostListItem> HostList { get; set; } = new List<HostListItem>();
	}

	/// <summary>
	/// Строка списка хостов.
	/// </summary>
	public sealed class HostListItem
	{
		[DataType(DataType.Url)]
		public string Host { get; set; } = string.Empty;

		public bool Access { get; set; }

		/// <summary>
		/// Both labels follow Access: the status shows the current state and the toggle offers the
		/// opposite action.
		/// </summary>
		public string AccessText => Access ? "Разрешён" : "Запрещён";

		public string ToggleText => Access ? "Запретить" : "Разрешить";
	}

	/// <summary>
	/// Запись журнала обращений.
	/// </summary>
	public sealed class JournalItemModel
	{
		public DateTime RequestTime { get; set; }

		public string User { get; set; } = string.Empty;

		public string Host { get; set; } = string.Empty;

		public string Page { get; set; } = string.Empty;

		public bool Accessed { get; set; }

		public string CategoryNames { get; set; } = string.Empty;

		public string AccessText => Accessed ? "Разрешён" : "Заблокирован";

		/// <summary>
		/// Page is added to Host only when it is non-empty and not just "/": for example, Host
		/// "site.test" with Page "/news" gives "site.test/news", while Page "/" gives "site.test".
		/// </summary>
		public string FullUrl => !string.IsNullOrEmpty(Page) && Page != "/" ? Host + Page : Host;
	}

	/// <summary>
	/// Модель страницы журнала обращений.
	/// </summary>
	public sealed class JournalPageModel
	{
		public JournalPeriod Period { get; set; }

		public string SearchHost { get; set; } = string.Empty;

		public List<JournalItemModel> Records { get; set; } = new List<JournalItemModel>();

		/// <summary>
		/// The count comes from Records, so it is the number of records held in this model.
		/// </summary>
		public int TotalCount => Records.Count;

		/// <summary>
		/// Границы периода в UTC; неделя начинается с понедельника.
		/// </summary>
		public static (DateTime, DateTime) GetPeriodRange(JournalPeriod period)
		{
			var now = DateTime.Now;
			var today = DateTime.Today;
			// DayOfWeek counts Sunday as 0, so adding 7 before the modulo keeps the result
			// non-negative: Sunday gives (7 - 1) % 7 = 6, Monday gives 0 and Wednesday gives 2.
			int daysSinceMonday = (7 + ((int)today.DayOfWeek - 1)) % 7;
			DateTime from;
			DateTime to;

			switch (period)
			{
				case JournalPeriod.Yesterday:
					// Yesterday runs from yesterday's midnight to today's midnight.
					from = today.AddDays(-1);
					to = today;
					break;
				case JournalPeriod.CurrentWeek:
					// The current week runs from this Monday's midnight up to the present moment.
					from = today.AddDays(-daysSinceMonday);
					to = now;
					break;
				case JournalPeriod.LastWeek:
					// Last week is the seven days before this Monday: on a Wednesday, from is
					// today minus 9 days and to is today minus 2 days, which is that Monday.
					from = today.AddDays(-daysSinceMonday - 7);
					to = today.AddDays(-daysSinceMonday);
					break;
				case JournalPeriod.CurrentMonth:
					from = new DateTime(now.Year, now.Month, 1);
					to = now;
					break;
				case JournalPeriod.LastMonth:
					// Last month runs from the first of the previous month to the first of this
					// one; AddMonths takes January back to December of the previous year.
					var monthStart = new DateTime(now.Year, now.Month, 1);
					from = monthStart.AddMonths(-1);
					to = monthStart;
					break;
				case JournalPeriod.Today:
				// Today, and any value not listed above, gives today's midnight through now.
				default:
					from = today;
					to = now;
					break;
			}

			// Both ends are built in local time (the kind is Local or Unspecified), so
			// ToUniversalTime shifts each by the local offset.
			return (from.ToUniversalTime(), to.ToUniversalTime());
		}
	}

	/// <summary>
	/// Модель страницы лицензии.
	/// </summary>
	public sealed class LicensePageModel
	{
		public int? SelectedLicenseNumber { get; set; }

		public bool HasActiveLicense { get; set; }

		public List<LicenseItem> Licenses { get; set; } = new List<LicenseItem>();

		public LicenseItem? CurrentLicense { get; set; }
	}

	public sealed class LicenseItem
	{
		public string Date { get; set; } = string.Empty;

		public int Number { get; set; }

		public int WorkDays { get; set; }

		public int SlotsCount { get; set; }

		public int SlotsLeft { get; set; }

		public bool Disabled { get; set; }
	}

	/// <summary>
	/// Модель страница настроек.
	/// </summary>
	public sealed class ProfileSettingsModel
	{
		/// <summary>
		/// Id профиля для редактирования.
		/// </summary>
		public int SelectedProfileId { get; set; }

		public bool RosReestr { get; set; }
		public bool Federal { get; set; }
		public bool Uncategory { get; set; }
		public bool Dynamic { get; set; }
		public bool SafeSearch { get; set; }
		public bool StealthMode { get; set; }
		public bool IsStandard { get; set; }

		/// <summary>
		/// Имя профиля по умолчанию.
		/// </summary>
		public string DefaultProfileName { get; set; } = "[не определен]";
		public string NameCurrentProfile { get; set; } = string.Empty;
		public string GuidProfile { get; set; } = string.Empty;

		public List<ProfileSelectionItem> Profiles { get; set; } = new List<ProfileSelectionItem>();
		public List<CategoryItem> IllegalCategories { get; set; } = new List<CategoryItem>();
		public List<CategoryItem> SocialCategories { get; set; } = new List<CategoryItem>();
		public List<CategoryItem> NonEducationalCategories { get; set; } = new List<CategoryItem>();
		public List<CategoryItem> OtherCategories { get; set; } = new List<CategoryItem>();
		public List<FileTypeItemModel> FileTypes { get; set; } = new List<FileTypeItemModel>();
	}

	/// <summary>
	/// Состояние оболочки: вход пользователя, статус фильтра, лицензия и версия.
	/// </summary>
	public sealed class ShellInfoModel
	{
		public bool IsAuthenticated { get; set; }

		public string LicenseInfo { get; set; } = string.Empty;

		public string VersionInfo { get; set; } = string.Empty;

		/// <summary>
		/// The defaults describe a stopped filter: the status text says disabled and the action
		/// offers to enable it.
		/// </summary>
		public string StatusText { get; set; } = "Отключен";

		public string StatusActionText { get; set; } = "Включить";

		public int StatusCode { get; set; }

		public double Period { get; set; }

		public string UserName { get; set; } = string.Empty;

		/// <summary>
		/// StatusCode uses the same numbers as the windows' StatusFilter enum: 1 is active, 3 is
		/// paused, and 0 or 2 is stopped. Any other code leaves all three flags false.
		/// </summary>
		public bool IsActive => StatusCode == 1;

		public bool IsPaused => StatusCode == 3;

		public bool IsStopped => StatusCode == 2 || StatusCode == 0;
	}

	public sealed class ProfileSelectionItem
	{
		public int Id { get; set; }
		public string Name { get; set; } = string.Empty;
		public bool IsDefault { get; set; }
		public bool IsStandard { get; set; }
	}

	public sealed class CategoryItem
	{
		public int IdCategory { get; set; }
		public int Cuid { get; set; }
		public bool Block { get; set; }
		public string Name { get; set; } = string.Empty;
	}

	/// <summary>
	/// Конкретное расширение внутри категории файлов (например, <c>.exe</c>).
	/// Хранится в <see cref="FileTypeItemModel"/>.
	/// </summary>
	public sealed class FileExtensionItemModel
	{
		public int Id { get; set; }
		public int FileTypeId { get; set; }
		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		/// <summary>
		/// Blocked is set for each extension, so one file category can mix blocked and allowed
		/// extensions.
		/// </summary>
		public bool Blocked { get; set; }
	}

	/// <summary>
	/// Категория файлов с вложенными расширениями.
	/// </summary>
	public sealed class FileTypeItemModel
	{
		public int Id { get; set; }
		public string Name { get; set; } = string.Empty;
		public List<FileExtensionItemModel> Extensions { get; set; } = new List<FileExtensionItemModel>();
	}
}

using MelbeTix;

namespace IxroTro.Models
{
	/// <summary>
	/// Срез состояния обновления агента по данным сервиса обновлений.
	/// </summary>
	public sealed class UpdateStatusModel
	{
		/// <summary>
		/// From copies reply.State without checking it against these constants.
		/// </summary>
		public const int StateCancelled = 0;
		public const int StateConfirmation = 1;
		public const int StateDownloading = 2;
		public const int StateDownloaded = 3;
		public const int StateDownloadError = 4;
		public const int StateError = 5;
		public const int StateInstalling = 6;

		public bool Supported { get; set; }
		public int State { get; set; }
		public string Version { get; set; } = string.Empty;
		public bool IsCritical { get; set; }
		public bool Found { get; set; }

		/// <summary>
		/// Прогресс загрузки 0..100 либо -1, если не применимо или не известно.
		/// </summary>
		public int Progress { get; set; } = -1;

		public static UpdateStatusModel From(UpdateStatusReply reply) => new()
		{
			Supported = reply.Supported,
			State = reply.State,
			Version = reply.Version,
			IsCritical = reply.IsCritical,
			Found = reply.Found,
			Progress = reply.Progress,
		};
	}
}

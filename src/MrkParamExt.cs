/*
 * Holds contrast and strength limits, each with an enable flag and a score offset, and stores them
 * as indented JSON in MrkParamExt.json inside a given directory. The setters silently ignore
 * values that would break the order of the limits. Load falls back to defaults when the file is
 * absent.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

namespace MilPattern
{
	public class ContrastParam : Aurora.View.NotifyPropertyChangedBase, ICloneable
	{
		public bool ContrastEnable { get; set; } = false;
		private double _Min = 0;
		public double Min
		{
			get { return _Min; }
			set
			{
				// A Min above the current Max is dropped with no error and no change notification,
				// and a Max below the current Min is dropped the same way.
				if (value <= this.Max)
					SetProperty(ref _Min, value);
			}
		}
		private double _Max = 255;
		public double Max
		{
			get { return _Max; }
			set
			{
				if (this.Min <= value)
					SetProperty(ref _Max, value);
			}
		}
		private double _Low = 0;
		/// <summary>
		/// Low and High only return Min and Max and cannot be set.
		/// </summary>
		public double Low { get { return Min; } }

		private double _High = 255;
		public double High { get { return Max; }  }

		public double ScoreOffset { get; set; } = 0;

		public object Clone()
		{
            return new ContrastParam
            {
                ContrastEnable = this.ContrastEnable,
                Min = this.Min,
                Max = this.Max,
                ScoreOffset = this.ScoreOffset
            };
        }
	}

	public class StrengthParam : Aurora.View.NotifyPropertyChangedBase, ICloneable
	{
		public bool StrengthEnable { get; set; } = false;
		private double _Min = 0;
		public double Min
		{
			get { return _Min; }
			set
			{
				// Min is accepted only when it is not above High; afterwards Low is raised to Min
				// if it lies below it, so Low 5 followed by Min 10 gives Low 10.
				if (value <= this.High)
					SetProperty(ref _Min, value);
				if (this.Low < this.Min)
					this.Low = this.Min;
			}
		}

		private double _Max = 268435457;
		public double Max
		{
			get { return _Max; }
			set
			{
				// Max is accepted only when it is not below Low; then High is lowered to Max, so
				// High never stays above an accepted Max.
				if (this.Low <= value)
					SetProperty(ref _Max, value);
				if (this.High > this.Max)
					this.High = this.Max;
			}
		}

		private double _Low = 0;
		public double Low
		{
			get { return _Low; }
			set
			{
				// Low must lie between Min and High, and High between Low and Max; other values
				// are ignored.
				if (value <= this.High && value >= this.Min)
					SetProperty(ref _Low, value);
			}
		}

		private double _High = 268435457;
		public double High
		{
			get { return _High; }
			set
			{
				if (this.Low <= value && value <= this.Max)
					SetProperty(ref _High, value);
			}
		}

		public double ScoreOffset { get; set; } = 0;

		public object Clone()
		{
            // Min and Max are assigned before Low and High, which the Low and High setters check
            // against.
            return new StrengthParam
            {
                StrengthEnable = this.StrengthEnable,
                Min = this.Min,
                Max = this.Max,
                Low = this.Low,
                High = this.High,
                ScoreOffset = this.ScoreOffset
            };
        }
	}

	public class MrkParamExt : ICloneable
	{
		public ContrastParam ContrastParam { get; set; } = new ContrastParam();
		public StrengthParam StrengthParam { get; set; } = new StrengthParam();

		public MrkParamExt()
		{
		}

		public MrkParamExt(ContrastParam contrastParam, StrengthParam strengthParam)
		{
			// The arguments are cloned, so later edits to the caller's objects do not reach this
			// instance.
			this.ContrastParam = contrastParam.Clone() as ContrastParam;
			this.StrengthParam = strengthParam.Clone() as StrengthParam;
		}
		public object Clone()
		{
            return new MrkParamExt
            {
                ContrastParam = this.ContrastParam.Clone() as ContrastParam,
                StrengthParam = this.StrengthParam.Clone() as StrengthParam
            };
        }

        const string FILE_NAME = "MrkParamExt.json";
		public static bool Exists(string dirPath)
		{
			string filePath = System.IO.Path.Combine(dirPath, FILE_NAME);
			return System.IO.File.Exists(filePath);
		}

		internal static MrkParamExt Load(string dirPath)
		{
			string filePath = System.IO.Path.Combine(dirPath, FILE_NAME);
			if (System.IO.File.Exists(filePath))
			{
				return JsonConvert.DeserializeObject(System.IO.File.ReadAllText(filePath), typeof(MrkParamExt)) as MrkParamExt;
			}
			else
				return new MrkParamExt();
		}

		internal static int Save(string dirPath, MrkParamExt mrkParamExt)
		{
			string filePath = System.IO.Path.Combine(dirPath, FILE_NAME);
			// Creates the directory if needed and overwrites any existing file; it returns 0, and
			// IO or serialization failures surface as exceptions.
			if (!System.IO.Directory.Exists(dirPath))
			{
				System.IO.Directory.CreateDirectory(dirPath);
			}

			using (System.IO.FileStream fs = System.IO.File.Create(filePath))
			{
				using (var sw = new System.IO.StreamWriter(fs))
				{
					using (var writer = new JsonTextWriter(sw) { Formatting = Formatting.Indented, Indentation = 2 })
					{
						new JsonSerializer().Serialize(writer, mrkParamExt);
					}
				}
			}
			return 0;
		}
	}
}

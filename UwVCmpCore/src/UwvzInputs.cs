/*
 * Turns comparison specs into InputFile values for two kinds of input: files handed over at run
 * time, registered in FilePins under a marked spec, and entries of .uwvz archives, either
 * registered in Pins or written as path!entry. PinFile and Pin register a spec and hand back a
 * disposable that unregisters it. Install puts a resolver on InputFile that looks up handed-over
 * files first and .uwvz specs second. Describe finds the entry's range inside the archive, and
 * Open wraps that range in a stream that owns the archive reader. Both tables are process-wide
 * concurrent dictionaries with ordinal keys.
 */
using UwDiff.Core;
using UwView.Core;
using UwView.Core.Documents;
using UwView.Pro.Core;

namespace UwVCmp.Core;

/// <summary>.uwvz の中身と一時入力（渡されたファイル）を比べる入力（<see cref="InputFile"/>）に解決する。</summary>
public static partial class UwvzInputs
{
	/// <summary>UwVGrep の保存ファイルの拡張子。</summary>
	public const string Extension = ".uwvz";

	/// <summary>中身の指定の区切り（<c>archive.uwvz!entry/path</c>）。</summary>
	public const char Separator = '!';

	/// <summary>比較の条件・要約に出す入力の見出し。</summary>
	public const string KindName = ".uwvz の中身";

	/// <summary>一時入力の目印（指定の末尾に付くもの。見えているファイル名には出ない）。</summary>
	internal const string PinMark = "#uvc-pin-";

	/// <summary>一時入力（渡されたファイル）の指定ごとの本物と渡された名前。</summary>
	static readonly System.Collections.Concurrent.ConcurrentDictionary<string, FilePin> FilePins
		= new(StringComparer.Ordinal);

	/// <summary>中身の指定（<see cref="Pin"/> が登録したもの）の解決表。</summary>
	static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string File, string Entry)> Pins
		= new(StringComparer.Ordinal);

	/// <summary>
	/// <paramref name="spec"/> が一時の指定なら渡された名前（中身の指定なら <c>path!entry</c>）を、
	/// そうでなければ <paramref name="spec"/> をそのまま返す。
	/// </summary>
	public static string Display(string spec)
		=> Pins.TryGetValue(spec, out var pin)
			? Join(pin.File, pin.Entry)
			: FilePins.TryGetValue(spec, out var file) ? file.Given : spec;

	/// <summary>
	/// 渡されたファイルを一時入力として登録し、呼び出し側が渡す指定（<paramref name="given"/> に目印を付けたもの）を
	/// <paramref name="spec"/> に返す。返した <see cref="FilePin"/> の Dispose で登録を解く。
	/// </summary>
	public static FilePin PinFile(string real, string given, out string spec)
	{
		// The random 32-hex-digit suffix makes each spec unique, so pinning the same name twice
		// gives two independent entries; for example, given report.csv yields report.csv#uvc-pin-
		// followed by the hex digits, and Display maps it back to report.csv.
		spec = given + PinMark + Guid.NewGuid().ToString("N");
		var pin = new FilePin { Key = spec, Real = real, Given = given };
		// The pin records its own key so that its Dispose removes exactly this entry.
		FilePins[spec] = pin;
		return pin;
	}

	/// <summary>
	/// 一時入力のファイルが Office 文書ならその種別を、そうでなければ <see cref="OfficeKind.None"/> を返す。
	/// <paramref name="real"/> が読む対象で、<paramref name="given"/> が渡された名前（拡張子の食い違いもここで見る）。
	/// </summary>
	/// <exception cref="OfficeRejectedException">Office のファイル（の姿をしたもの）を読めない。</exception>
	static OfficeKind CheckOffice(string real, string given)
	{
		static string Ext(string path) => Path.GetExtension(path).ToLowerInvariant();

		// A file the probe recognises as a document is accepted with its kind; otherwise the
		// probe's rejection is the starting verdict and may be changed below.
		var probe = OfficeDocumentFile.Probe(real);
		if (probe.IsDocument) { return probe.Kind; }
		var reject = probe.Reject;
		// The handed name can change the verdict only when its lowercased extension differs from
		// the real file's: real x.tmp handed as a.xlsx becomes an Office rejection, while an
		// Office rejection for a file handed as a.txt is cleared.
		if (Ext(real) != Ext(given))
		{
			if (Ext(given) is ".docx" or ".docm" or ".xlsx" or ".xlsm") reject = OfficeReject.Office;
			else if (reject == OfficeReject.Office) reject = OfficeReject.None;
			// If the real file starts with the compound-document signature, this switch replaces
			// any earlier verdict, including setting None for handed extensions outside the listed
			// ones; handed as b.xls gives Xls, and handed as b.docx gives Ole.
			if (IsOle(real)) reject = Ext(given) switch
			{
				".doc" or ".dot" => OfficeReject.Doc,
				".xlt" or ".xls" => OfficeReject.Xls,
				".docx" or ".docm" or ".xlsx" or ".xlsm" => OfficeReject.Ole,
				_ => OfficeReject.None,
			};
		}
		// A rejection throws with two texts that are built from the handed file name only, because
		// the real path is not passed to them.
		if (reject == OfficeReject.None) { return OfficeKind.None; }
		var name = Path.GetFileName(given);
		throw new OfficeRejectedException(OfficeDocumentFile.RejectText(reject, name, true),
			OfficeDocumentFile.RejectText(reject, name, false));
	}

	/// <summary>先頭が OLE の複合文書か。読めないのは false。</summary>
	static bool IsOle(string path)
	{
		try
		{
			using var probe = File.OpenRead(path);
			// Files shorter than eight bytes make ReadAtLeast return fewer than eight without
			// throwing, so they count as not OLE; unreadable or locked files also give false.
			Span<byte> head = stackalloc byte[8];
			return probe.ReadAtLeast(head, 8, false) == 8
				&& head.SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
	}

	/// <summary>
	/// 一時入力を <see cref="InputFile"/> にする。Office なら読む対象をファイルのまま
	/// （<see cref="InputFile.OpenPath"/>）、それ以外は中身を <see cref="InputFile.Content"/> の窓にする（圧縮なら展開して読む）。
	/// </summary>
	static InputFile ToInputFile(FilePin pin)
	{
		var real = pin.Real;
		var given = pin.Given;
		// CheckOffice runs first and may throw, so a rejected office file never reaches the
		// content setup below.
		var office = CheckOffice(real, given);
		if (office != OfficeKind.None)
		{
			// Office documents are opened from the real path through OpenPath, while Path keeps
			// the handed name for display.
			return new InputFile { Path = given, OpenPath = real, Office = office, Length = new FileInfo(real).Length };
		}

		var info = new FileInfo(real);
		// The missing-file error names the handed name rather than the real path.
		if (!info.Exists) { throw new FileNotFoundException("ファイルが見つかりません", given); }
		using var probe = new FileStream(real, FileMode.Open, FileAccess.Read, FileShare.Read);
		Span<byte> head = stackalloc byte[16];
		// Up to 16 head bytes are read; short or empty files give a shorter slice, and only the
		// bytes actually read go to the sniffer together with the handed name.
		var headLength = probe.ReadAtLeast(head, head.Length, false);
		var kind = CompressedFormats.Sniff(head[..headLength], given);
		// The probe stream closes when this method returns, and each Content call opens a fresh
		// stream, so the content can be read more than once.
		return new InputFile
		{
			Path = given,
			Compression = kind,
			Length = info.Length,
			Content = kind == CompressedKind.None ? () => new FileStream(real, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan)
				: () => CompressedFormats.Open(real, kind),
			KnownContentLength = kind == CompressedKind.None ? info.Length : Math.Max(info.Length, CompressedInput.GuessPlainSize(real)),
			ContentName = kind == CompressedKind.None ? given : CompressedFormats.PlainPath(given, kind),
			ContentKindName = kind == CompressedKind.None ? "テキスト" : CompressedFormats.Name(kind) + " の中身",
			ContentModified = File.GetLastWriteTime(real),
		};
	}

	/// <summary>
	/// .uwvz の中身（<paramref name="path"/> の <paramref name="entry"/>）を一時の指定として登録し、
	/// その指定を <paramref name="spec"/> に返す。返したものの Dispose で登録を解く。
	/// </summary>
	public static IDisposable Pin(string path, string entry, out string spec)
	{
		// Uses the same marker scheme as PinFile, but the readable part is path!entry, which Pins
		// maps back to the file and entry pair.
		spec = Join(path, entry) + PinMark + Guid.NewGuid().ToString("N");
		Pins[spec] = (path, entry);
		return new Unpin(spec);
	}

	/// <summary>
	/// 指定を .uwvz のパスと中身の名前に分ける。.uwvz でないときは null。中身の指定が無ければ名前は null。
	/// </summary>
	public static (string File, string? Entry)? Split(string spec)
	{
		// Pinned specs are looked up before anything on disk, so the marked spec never has to
		// exist as a file.
		if (Pins.TryGetValue(spec, out var pinned)) { return pinned; }
		// An existing file is taken whole: a .uwvz (extension compared ignoring case) gives no
		// entry, and any other file gives null, even if its name contains '!'.
		if (File.Exists(spec))
		{
			if (!spec.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) { return null; }
			return (spec, null);
		}
		// The last .uwvz! decides the split; for example, D:/a/logs.uwvz!sub/x.csv gives file
		// D:/a/logs.uwvz and entry sub/x.csv, and the +1 skips the separator.
		var index = spec.LastIndexOf(Extension + Separator, StringComparison.OrdinalIgnoreCase);
		if (index < 0) { return null; }
		var file = spec.Substring(0, index + Extension.Length);
		if (!File.Exists(file)) { return null; }
		return (file, spec.Substring(index + Extension.Length + 1));
	}

	/// <summary>パスと中身の名前を <c>path!entry</c> の指定にする（名前が無ければパスのまま）。</summary>
	public static string Join(string path, string? entry)
		=> string.IsNullOrEmpty(entry) ? path : path + "!" + entry;

	/// <summary>指定が指す .uwvz の中身（範囲・名前・更新日時）を調べる。</summary>
	public static UwvzEntry Describe(string spec)
	{
		if (Split(spec) is not { } split) { throw new FileNotFoundException("ファイルが見つかりません", spec); }
		var (path, entry) = split;
		// The format version is checked before the layout is read, which gives a separate message
		// for archives in an older or damaged form.
		if (!UwvzLayout.IsCurrentVersion(path))
		{
			throw new InvalidDataException(".uwvz を読めません（古い形式か壊れている。UwVGrep で作り直してください）: " + path);
		}
		var layout = UwvzLayout.Read(path) ?? throw new InvalidDataException(".uwvz を読めません（壊れている）: " + path);
		IReadOnlyList<SidecarSource> sources = SidecarMetadata.Read(path)?.Sources ?? Array.Empty<SidecarSource>();
		var names = sources.Select(s => s.Name).ToList();
		// Mtime holds UTC ticks, and zero or negative means no time; this value is only a fallback
		// when the source entry has no readable time.
		DateTime? modified = layout.Mtime <= 0 ? null : new DateTime(layout.Mtime, DateTimeKind.Utc).ToLocalTime();

		// With at most one recorded source, the whole stored range 0..SourceLength is the content,
		// and an entry name is optional but must match if given.
		if (sources.Count <= 1)
		{
			var name = sources.Count == 1 && sources[0].Name.Length > 0
				? sources[0].Name
				: Path.GetFileName(path)[..^Extension.Length];
			if (!string.IsNullOrEmpty(entry) && !NameMatches(name, entry))
			{
				throw new ArgumentException($"この .uwvz に {entry} は入っていません（入っているのは {name}）: {path}");
			}
			return new UwvzEntry(path, null, name, 0, layout.SourceLength,
				ParseTime(sources.FirstOrDefault()?.SourceMtime) ?? modified, true, names);
		}

		// Error messages list at most 20 names; 25 sources show 20 names and a note of 5 more.
		var list = string.Join("・", names.Take(20)) + (names.Count > 20 ? $" ほか {names.Count - 20} 本" : "");
		if (string.IsNullOrEmpty(entry))
		{
			throw new ArgumentException($"この .uwvz には {names.Count} 本入っています。--file <収録ファイル名> で 1 本を選んでください（{list}）: {path}");
		}
		// Exact names are tried before file-name-only matches, so an exact hit is never mixed with
		// same-named files in other folders.
		var hits = sources.Where(s => string.Equals(s.Name, entry, StringComparison.Ordinal)).ToList();
		if (hits.Count == 0)
		{
			hits = sources.Where(s => NameMatches(s.Name, entry)).ToList();
		}
		if (hits.Count == 0)
		{
			throw new ArgumentException($"この .uwvz に {entry} は入っていません（{list}）: {path}");
		}
		if (hits.Count > 1)
		{
			throw new ArgumentException($"{entry} に当たる収録ファイルが {hits.Count} 本あります。フォルダ付きの名前で選んでください（{list}）: {path}");
		}
		var hit = hits[0];
		// The range runs from the entry's logical offset to offset plus length within the
		// archive's content, and the entry's own time falls back to the archive time.
		return new UwvzEntry(path, hit.Name, hit.Name, hit.LogicalOffset, hit.LogicalOffset + hit.LogicalLength,
			ParseTime(hit.SourceMtime) ?? modified, false, names);
	}

	/// <summary>.uwvz の中身を読むストリームを開く（閉じると .uwvz も閉じる）。</summary>
	public static Stream Open(UwvzEntry entry)
	{
		// The archive reader is handed to Owned so that the caller's single Dispose closes both;
		// if opening the range fails, the reader is disposed here before rethrowing.
		var input = UwvzInput.Open(entry.Path);
		try
		{
			return new Owned(input, input.OpenRange(entry.Start, entry.End, 0));
		}
		catch
		{
			input.Dispose();
			throw;
		}
	}

	/// <summary>.uwvz の中身の指定を <see cref="InputFile"/> にする（中身は <see cref="InputFile.Content"/> の窓）。</summary>
	public static InputFile ToInputFile(string spec)
	{
		var entry = Describe(spec);
		return new InputFile
		{
			Path = Display(spec),
			Length = new FileInfo(entry.Path).Length,
			Content = () => Open(entry),
			KnownContentLength = entry.Length,
			ContentName = entry.Name,
			ContentKindName = KindName,
			ContentModified = entry.Modified,
		};
	}

	/// <summary>
	/// <see cref="InputFile.Resolver"/> に一時入力と .uwvz の解決を登録する。.uwvz を比べるには
	/// <paramref name="licensed"/> が true を返す必要がある。
	/// </summary>
	public static void Install(Func<bool> licensed)
	{
		// Handed-over files are resolved before any .uwvz check and need no license; specs that
		// IsUwvz rejects get null, and .uwvz specs throw whenever licensed returns false.
		InputFile.Resolver = spec =>
		{
			if (FilePins.TryGetValue(spec, out var pin)) { return ToInputFile(pin); }
			if (!IsUwvz(spec)) { return null; }
			if (!licensed())
			{
				throw new InvalidOperationException(UvcLicense.Needed(".uwvz を比べる", "Comparing .uwvz files"));
			}
			return ToInputFile(spec);
		};
	}

	/// <summary>収録名がそのままか、ファイル名の部分で <paramref name="wanted"/> と一致するか。</summary>
	internal static bool NameMatches(string name, string wanted)
		=> string.Equals(name, wanted, StringComparison.Ordinal)
			|| string.Equals(Path.GetFileName(name), wanted, StringComparison.Ordinal);

	/// <summary>ISO 形式の日時をローカル時刻にする。読めないときは null。</summary>
	internal static DateTime? ParseTime(string? iso)
		=> DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var time)
			? time.ToLocalTime()
			: null;

	/// <summary>
	/// １つの渡されたファイルを表す一時入力。Dispose で解放する（<see cref="PinFile"/> の返したキー）。
	/// </summary>
	public sealed class FilePin : IDisposable
	{
		/// <summary>
		/// Set by PinFile after construction; repeated Dispose calls are harmless because TryRemove
		/// only reports a missing key.
		/// </summary>
		internal string Key = "";

		/// <summary>本物のファイル名（<see cref="InputFile.OpenPath"/>）。</summary>
		public required string Real { get; init; }

		/// <summary>渡された名前（目印を含まない）。</summary>
		public required string Given { get; init; }

		/// <summary>一時の解決表から解放する。</summary>
		public void Dispose() => FilePins.TryRemove(Key, out _);
	}

	/// <summary>一時の解決表から解放する<see cref="IDisposable"/>。</summary>
	sealed class Unpin(string key) : IDisposable
	{
		/// <summary>
		/// Removing a key that is already gone does nothing, so double disposal is harmless.
		/// </summary>
		public void Dispose() => Pins.TryRemove(key, out _);
	}

	/// <summary>.uwvz の中身を読むストリーム。閉じると元の .uwvz も閉じる。</summary>
	sealed class Owned(UwvzInput owner, Stream inner) : Stream
	{
		public override int Read(Span<byte> buffer) => inner.Read(buffer);

		public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);

		public override bool CanRead => true;

		/// <summary>
		/// Only forward reading is offered: Length, Position, Seek, SetLength and Write all throw.
		/// </summary>
		public override bool CanSeek => false;

		public override bool CanWrite => false;

		public override long Length => throw new NotSupportedException();

		public override long Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public override void Flush() { }

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The range stream is closed before the archive reader it reads from.
				inner.Dispose();
				owner.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}

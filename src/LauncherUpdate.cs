/*
 * Updates the launcher's own executables and bootstrap files, with rollback. A signed channel
 * picks a release by layout and brand-migration level, and its manifest must match the hash the
 * channel pins. Changed files are downloaded into a transaction directory, and prepared.json
 * records the channel, signature, manifest and before/after hashes. A copied helper process waits
 * for the running launcher to exit. It takes a per-root mutex and lock, authenticates the journal
 * again, backs up and replaces each file, and restores everything if a step fails. It then starts
 * the resulting entry. Progress is kept in active.json, which Pending reads.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace ZENNEVIK.Launcher;
public static partial class LauncherUpdate
{
	/// <summary>
	/// These are the only two accepted entry executable names. A manifest without an "entry" field
	/// is treated as using the legacy name.
	/// </summary>
	internal const string LegacyEntry="ZENNEVIK Launcher.exe";
	internal const string BrandedEntry="ELREFEN RO Launcher.exe";
	internal static string SnapshotEntry(JsonNode manifest)
	{
		string entry=(string?)manifest["entry"]??LegacyEntry;
		if(entry!=LegacyEntry&&entry!=BrandedEntry)throw new InvalidDataException("PATH");
		return entry;
	}
	/// <summary>
	/// Returns the SHA-256 of the file's bytes as lowercase hex. Manifest digests are checked to be
	/// lowercase hex, so the two can be compared with plain string equality.
	/// </summary>
	static string Hash(string path){using var stream=File.OpenRead(path);return Convert.ToHexStringLower(SHA256.HashData(stream));}
	static string State(string root)=>Trust.Safe(root,".zennevik-launcher/self/active.json");
	/// <summary>
	/// Serializes to a unique temp file beside the target and flushes it to disk, then moves it
	/// over the target with overwrite. Readers of the journal therefore see either the previous
	/// state or the whole new one.
	/// </summary>
	static void Write(string path,JsonNode value)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var temp=path+"."+Guid.NewGuid().ToString("N");
		using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
		{
			JsonSerializer.Serialize(stream,value);
			stream.Flush(true);
		}
		File.Move(temp,path,true);
	}
	/// <summary>
	/// Copies the source to a unique temp file beside the target, then moves it over the target, so
	/// readers see either the old or the whole new file. The source stays for a later rollback.
	/// </summary>
	static void Replace(string source,string target)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(target)!);
		var temp=target+"."+Guid.NewGuid().ToString("N");
		// After a successful move the temp name no longer exists, so the finally block only
		// removes a partial copy left by a failed copy or move.
		try
		{
			using(var input=File.OpenRead(source))
			using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
			{
				input.CopyTo(output);
				output.Flush(true);
			}
			File.Move(temp,target,true);
		}
		finally{if(File.Exists(temp))File.Delete(temp);}
	}
	/// <summary>
	/// Only the "applying" and "rolling_back" statuses count as pending. A journal marked
	/// "committed" or "rolled_back", or a missing file, returns false. A file that is not valid
	/// JSON makes Parse throw.
	/// </summary>
	public static bool Pending(string root)
	{
		var pending=File.Exists(State(root));
		if(pending)
		{
			var state=(string?)JsonNode.Parse(File.ReadAllBytes(State(root)))!["status"];
			pending=state=="applying"||state=="rolling_back";
		}
		return pending;
	}
	public static string Layout(JsonNode config)
	{
		var layout=(string?)config["layout"]??"flat";
		if(layout!="flat"&&layout!="game-subdir")throw new InvalidDataException("PATH");
		return layout;
	}
	/// <summary>
	/// The game-subdir layout keeps launcher metadata under Game/, and the flat layout keeps it at
	/// the root. The entry executables stay at the root either way.
	/// </summary>
	static string Prefix(string layout)=>layout=="game-subdir"?"Game/.zennevik-launcher/":".zennevik-launcher/";
	/// <summary>
	/// Tables are tried in order: single_entry_launchers (branding with migration at least 2), then
	/// branded_launchers (branding), then launchers, then the flat-only "launcher". Each table may
	/// hold only "flat" and "game-subdir" keys, and the chosen row's layout must equal its key. A
	/// missing key falls through to the next table, but a present field that is not an object
	/// throws. For example, branding with migration 2, no single-entry row for "flat" and no
	/// branded table falls to launchers["flat"]. A launchers table returns its row even when null,
	/// without reaching "launcher".
	/// </summary>
	internal static JsonNode? Select(
		JsonNode channel,string layout,bool branding=false,int migration=1)
	{
		if(branding&&migration>=2&&channel["single_entry_launchers"] is JsonObject singles)
		{
			if(singles.Any(k=>k.Key!="flat"&&k.Key!="game-subdir"))
				throw new InvalidDataException("PATH");
			var selected=singles[layout];
			if(selected is not null)
			{
				if((string?)selected["layout"]!=layout)
					throw new InvalidDataException("PATH");
				return selected;
			}
		}
		else if(branding&&migration>=2&&channel["single_entry_launchers"] is not null)
			throw new InvalidDataException("PATH");
		if(branding&&channel["branded_launchers"] is JsonObject branded)
		{
			if(branded.Any(k=>k.Key!="flat"&&k.Key!="game-subdir"))
				throw new InvalidDataException("PATH");
			var selected=branded[layout];
			if(selected is not null)
			{
				if((string?)selected["layout"]!=layout)
					throw new InvalidDataException("PATH");
				return selected;
			}
		}
		else if(branding&&channel["branded_launchers"] is not null)
			throw new InvalidDataException("PATH");
		if(channel["launchers"] is JsonObject launchers)
		{
			if(launchers.Any(k=>k.Key!="flat"&&k.Key!="game-subdir"))
				throw new InvalidDataException("PATH");
			var selected=launchers[layout];
			if(selected is not null&&(string?)selected["layout"]!=layout)
				throw new InvalidDataException("PATH");
			return selected;
		}
		if(channel["launchers"] is not null)
			throw new InvalidDataException("PATH");
		return layout=="flat"?channel["launcher"]:null;
	}
	internal static void Snapshot(JsonNode manifest,JsonNode release,string layout)
	{
		var schema=(int?)manifest["schema"];
		// Schema 2 or 3 passes only when the manifest declares the requested layout. Otherwise the
		// manifest must be schema 1 on the flat layout, with no layout field in either the
		// manifest or the release.
		if(schema is not 2 and not 3 || (string?)manifest["layout"]!=layout)
		{
			if(schema is not 1 || layout!="flat" || release["layout"]is not null || manifest["layout"]is not null)
				throw new InvalidDataException("PATH");
		}
		// The manifest's version must equal the version the signed release row names.
		if((string?)manifest["version"]!=(string?)release["version"])throw new InvalidDataException("BOOTSTRAP");
		// A schema 3 manifest must ship only the branded entry: exactly one row for it, no legacy
		// row under any casing, and minimum_entry_migration 2. It must also carry a valid
		// retirement hash list.
		if(schema==3)
		{
			if(SnapshotEntry(manifest)!=BrandedEntry
				||(int?)manifest["minimum_entry_migration"]!=2)
				throw new InvalidDataException("BRAND_MIGRATION");
			var files=manifest["files"]!.AsArray();
			if(files.Any(r=>string.Equals((string?)r!["path"],LegacyEntry,StringComparison.OrdinalIgnoreCase))
				||files.Count(r=>(string?)r!["path"]==BrandedEntry)!=1)
				throw new InvalidDataException("BOOTSTRAP");
			RetirementHashes(manifest);
			return;
		}
		// An earlier-schema manifest that names the branded entry must ship both names with
		// identical hash and size, so either executable runs the same build. A duplicate row makes
		// SingleOrDefault throw.
		if(SnapshotEntry(manifest)==BrandedEntry)
		{
			if((int?)manifest["minimum_entry_migration"]!=1)
				throw new InvalidDataException("BRAND_MIGRATION");
			var files=manifest["files"]!.AsArray();
			var legacy=files.SingleOrDefault(r=>(string?)r!["path"]==LegacyEntry);
			var branded=files.SingleOrDefault(r=>(string?)r!["path"]==BrandedEntry);
			if(legacy is null||branded is null
				||(string?)legacy["sha256"]!=(string?)branded["sha256"]
				||(long?)legacy["size"]!=(long?)branded["size"])
				throw new InvalidDataException("BOOTSTRAP");
		}
	}
	/// <summary>
	/// Hashes of old launcher builds that a schema 3 manifest retires.
	/// Other schemas retire none; a schema 3 list must hold 1 to 8 distinct
	/// lowercase SHA-256 values.
	/// </summary>
	static HashSet<string> RetirementHashes(JsonNode snapshot)
	{
		if((int?)snapshot["schema"]!=3)return new();
		var list=snapshot["retire_legacy_sha256"]as JsonArray;
		if(list is null||list.Count<1||list.Count>8)
			throw new InvalidDataException("BOOTSTRAP");
		var hashes=new HashSet<string>(StringComparer.Ordinal);
		foreach(var item in list)
		{
			// GetValue throws on a non-string item. A repeated hash fails because HashSet.Add
			// returns false.
			var token=item?.GetValue<string>();
			if(token is null||token.Length!=64
				||token.Any(c=>!char.IsAsciiHexDigitLower(c))
				||!hashes.Add(token))
				throw new InvalidDataException("BOOTSTRAP");
		}
		return hashes;
	}
	/// <summary>
	/// Paths a manifest may carry; schema 3 manifests leave out the legacy entry.
	/// </summary>
	static HashSet<string> SnapshotPaths(string root,string layout,JsonNode snapshot)
	{
		var paths=Allowed(root,layout,SnapshotEntry(snapshot));
		if((int?)snapshot["schema"]==3)paths.Remove(LegacyEntry);
		return paths;
	}
	/// <summary>
	/// The result is the patcher plan's bootstrap_files with the layout prefix, plus the plan file
	/// itself and the legacy entry. The branded entry is added when it is the entry. For example,
	/// game-subdir with a plan row "a.dll" gives "Game/.zennevik-launcher/a.dll". The set ignores
	/// case.
	/// </summary>
	public static HashSet<string> Allowed(
		string root,string layout="flat",
		string entry=LegacyEntry)
	{
		if(layout is not "flat" and not "game-subdir")
			throw new InvalidDataException("PATH");
		var prefix=Prefix(layout);
		var plan=JsonNode.Parse(File.ReadAllBytes(Trust.Safe(root,prefix+"patcher-plan.json")))!;
		if(entry!=LegacyEntry&&entry!=BrandedEntry)throw new InvalidDataException("PATH");
		var result=plan["bootstrap_files"]!.AsArray()
			.Select(r=>prefix+(string?)r!["path"])
			.Append(LegacyEntry).Append(prefix+"patcher-plan.json")
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		if(entry==BrandedEntry)result.Add(BrandedEntry);
		return result;
	}
	/// <summary>
	/// Returns false when the channel offers nothing newer. Otherwise it stages the transaction,
	/// writes the repair marker if requested, and starts the helper in apply mode. The current
	/// process is then expected to exit, because the helper waits for it.
	/// </summary>
	public static async Task<bool> Prepare(string root,byte[] channelRaw,byte[] sidecar,JsonNode config,HttpClient http,Action<string> progress,string resumeAction="update")
	{
		var transaction=await PrepareTransaction(root,channelRaw,sidecar,config,http,progress);
		if(transaction is null)return false;
		if(resumeAction is not ("update" or "repair"))
			throw new InvalidDataException("PATH");
		if(resumeAction=="repair")
		{
			var marker=ResumePath(root);
			Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
			File.WriteAllText(marker,"repair");
		}
		StartHelper(root,"apply",transaction);
		return true;
	}
	static string ResumePath(string root)=>Trust.Safe(root,".zennevik-launcher/self/resume-repair");
	/// <summary>
	/// The marker must be exactly the six bytes "repair". Any other content throws instead of being
	/// ignored.
	/// </summary>
	internal static bool ResumeRepair(string root)
	{
		var path=ResumePath(root);
		if(!File.Exists(path))return false;
		if(new FileInfo(path).Length!=6||File.ReadAllText(path)!="repair")
			throw new InvalidDataException("BOOTSTRAP");
		return true;
	}
	internal static void CompleteRepair(string root)
	{
		var path=ResumePath(root);
		if(File.Exists(path))File.Delete(path);
	}
	internal static async Task<string?> PrepareTransaction(
		string root,byte[] channelRaw,byte[] sidecar,JsonNode config,HttpClient http,Action<string> progress)
	{
		// The channel bytes are verified against the configured key before anything in them is
		// parsed or trusted.
		Trust.Verify(channelRaw,sidecar,(string)config["public_key"]!,(string)config["key_id"]!);
		var channel=JsonNode.Parse(channelRaw)!;
		// A missing entry_migration means 0, which selects only the plain launcher tables. Level 1
		// enables branded tables, and level 2 also enables single-entry tables.
		var migration=(int?)config["entry_migration"]??0;
		var layout=Layout(config);
		var release=Select(channel,layout,migration>=1,migration);
		if(release is null)return null;
		var baseUrl=(string)release["base_url"]!;
		// GetLeftPart(Authority) includes the scheme, host and port, so the release must come from
		// the same origin as the channel.
		if(new Uri(baseUrl).GetLeftPart(UriPartial.Authority)!=new Uri((string)config["channel_url"]!).GetLeftPart(UriPartial.Authority))throw new InvalidDataException("URL");
		// The manifest is capped at 64 KiB and must hash to the value pinned in the signed release
		// row.
		var manifestRaw=await Trust.Get(http,baseUrl.TrimEnd('/')+"/manifest.json",65536,CancellationToken.None,progress);
		if(Trust.Hex(manifestRaw)!=(string)release["manifest_sha256"]!)throw new InvalidDataException("SIGNATURE");
		var manifest=JsonNode.Parse(manifestRaw)!;
		Snapshot(manifest,release,layout);
		var entry=SnapshotEntry(manifest);
		// When the versions are equal there is no update. The installed plan and entry must still
		// match the manifest, and a mismatch throws instead of reinstalling.
		if((string?)release["version"]==(string?)config["version"])
		{
			var plan=manifest["files"]!.AsArray().SingleOrDefault(r=>(string?)r?["path"]==Prefix(layout)+"patcher-plan.json");
			var launcher=manifest["files"]!.AsArray().SingleOrDefault(r=>(string?)r?["path"]==entry);
			if((string?)plan?["sha256"]!=(string?)config["plan_sha256"]
				||(string?)launcher?["sha256"]!=Hash(Trust.Safe(root,entry)))
				throw new InvalidDataException("LAUNCHER_IDENTITY");
			return null;
		}
		// Schema 3 needs migration level 2. A branded entry needs level 1 or more. A player
		// already on the branded entry cannot be moved back to the legacy one.
		if((int?)manifest["schema"]==3&&migration<2)
			throw new InvalidDataException("BRAND_MIGRATION");
		if(entry==BrandedEntry&&((int?)config["entry_migration"]is not >=1))
			throw new InvalidDataException("BRAND_MIGRATION");
		if((string?)config["player_entry"]==BrandedEntry&&entry!=BrandedEntry)
			throw new InvalidDataException("BRAND_MIGRATION");
		var files=manifest["files"]!.AsArray();
		var allowed=SnapshotPaths(root,layout,manifest);
		// The count must match, and each row must be allowed and distinct. Together these make the
		// manifest's paths exactly the allowed set: with three allowed paths, a duplicate row
		// leaves one path uncovered and fails seen.Add.
		if(files.Count!=allowed.Count)throw new InvalidDataException("BOOTSTRAP");
		var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		long total=0;
		foreach(var row in files)
		{
			// Trust.Safe is called for its path check alone; its result is discarded.
			var name=(string)row!["path"]!;Trust.Safe(root,name);var size=(long)row["size"]!;var digest=(string)row["sha256"]!;
			// Each file may be at most 200 MiB and must carry a 64-character lowercase hex digest.
			if(!allowed.Contains(name)||!seen.Add(name)||size<0||size>200L*1024*1024||digest.Length!=64||digest.Any(c=>!char.IsAsciiHexDigitLower(c)))throw new InvalidDataException("PATH");
			total+=size;
		}
		// The total is capped at 300 MiB, and free space must be at least three times the total
		// plus 1 MiB. For example, a 100 MiB total needs 301 MiB free.
		if(total>300L*1024*1024||new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace<total*3+1048576)throw new IOException("Insufficient space");
		RefuseGame();
		var id=Guid.NewGuid().ToString("N");
		var retired=RetirementHashes(manifest);
		var legacyPath=Trust.Safe(root,LegacyEntry);
		// The legacy file is hashed only when the manifest retires builds. If it exists and its
		// hash is not on the retirement list, the update stops before anything is staged.
		var legacyHash=(retired.Count>0&&File.Exists(legacyPath))?Hash(legacyPath):null;
		if(legacyHash is not null
			&&!retired.Contains(legacyHash))
			throw new IOException("Legacy launcher changed; keep the original installation and contact support");
		var transaction=Trust.Safe(root,".zennevik-launcher/self/transactions/"+id);
		Directory.CreateDirectory(transaction);
		var entries=new JsonArray();
		progress("正在下載啟動器更新…");
		foreach(var row in files)
		{
			var name=(string)row!["path"]!;var target=Trust.Safe(root,name);
			var expected=(string)row["sha256"]!;
			var before=File.Exists(target)?Hash(target):null;
			// Files already at the expected hash are skipped and get no journal row, so apply and
			// rollback never touch them.
			if(before==expected)continue;
			// Each path segment is escaped separately, so slashes stay URL separators. The row's
			// size is the download cap, and the bytes are checked again for exact size and hash.
			var bytes=await Trust.Get(http,baseUrl.TrimEnd('/')+"/payload/"+string.Join('/',name.Split('/').Select(Uri.EscapeDataString)),(int)row["size"]!,CancellationToken.None,progress);
			if(bytes.Length!=(long)row["size"]!||Trust.Hex(bytes)!=expected)throw new IOException("Downloaded checksum mismatch");
			var staged=Trust.Safe(transaction,"staged/"+name);
			Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
			await File.WriteAllBytesAsync(staged,bytes);
			// A null "before" marks a file that did not exist. Rollback deletes it instead of
			// restoring a backup.
			entries.Add(new JsonObject{["path"]=name,["before"]=before,["after"]=expected});
		}
		if(legacyHash is not null)
			entries.Add(new JsonObject{["path"]=LegacyEntry,["before"]=legacyHash,["after"]=null});
		// The signed channel, its signature and the manifest are embedded so the helper can
		// authenticate the journal again without the network.
		Write(Trust.Safe(transaction,"prepared.json"),new JsonObject{["status"]="prepared",["transaction"]=id,["files"]=entries,["channel"]=Convert.ToBase64String(channelRaw),["signature"]=Convert.ToBase64String(sidecar),["manifest"]=Convert.ToBase64String(manifestRaw)});
		return id;
	}
	/// <summary>
	/// Copies the running entry to helpers/&lt;hash&gt;.exe. The name comes from the content, so an
	/// existing copy is reused after its hash is checked. The helper gets the root, this process
	/// id, the mode and the transaction id, and is not awaited.
	/// </summary>
	public static void StartHelper(string root,string mode,string transaction="")
	{
		var source=Trust.Safe(root,HelperEntry(root));
		var helper=Trust.Safe(root,".zennevik-launcher/self/helpers/"+Hash(source)+".exe");
		Directory.CreateDirectory(Path.GetDirectoryName(helper)!);
		if(!File.Exists(helper))File.Copy(source,helper);
		if(Hash(helper)!=Hash(source))throw new InvalidDataException("BOOTSTRAP");
		var start=new ProcessStartInfo(helper){UseShellExecute=true,WorkingDirectory=root};
		foreach(var argument in new[]{"--launcher-handover",root,Environment.ProcessId.ToString(),mode,transaction})
			start.ArgumentList.Add(argument);
		using var handover=Process.Start(start);
	}
	/// <summary>
	/// Finds which entry file on disk has the same bytes as the running process, checking the
	/// branded name first. It throws when neither matches.
	/// </summary>
	internal static string HelperEntry(string root)
	{
		var current=Hash(Environment.ProcessPath!);
		foreach(var entry in new[]{BrandedEntry,LegacyEntry})
		{
			var path=Trust.Safe(root,entry);
			if(File.Exists(path)&&Hash(path)==current)return entry;
		}
		throw new InvalidDataException("BOOTSTRAP");
	}
	/// <summary>
	/// Throws if any process with one of these names is running, before any launcher file is staged
	/// or replaced.
	/// </summary>
	internal static void RefuseGame()
	{
		foreach(var name in new[]{"ZENNEVIK","ZENNEVIK2025","ZENNEVIK2025-ZHTW","ELREFEN RO","GGEZRO","GGEZRO（更新失敗時使用）"})
			if(Process.GetProcessesByName(name).Length>0)throw new IOException("Close all matching game EXE processes");
	}
	/// <summary>
	/// Every row is checked before anything changes: the live file must be in its before or after
	/// state, and each backup must match its before hash. The rolling_back status is written before
	/// any file is touched, so an interruption still reads as pending.
	/// </summary>
	public static void Restore(string root, JsonNode journal)
	{
		var snapshot=Authenticate(root,journal);
		var allowed=Allowed(root,Layout(new Engine(root).Config),SnapshotEntry(snapshot));
		RefuseGame();
		var transaction=Trust.Safe(root,".zennevik-launcher/self/transactions/"+(string)journal["transaction"]!);
		foreach(var row in journal["files"]!.AsArray())
		{
			var name=(string)row!["path"]!;if(!allowed.Contains(name))throw new InvalidDataException("PATH");
			var current=File.Exists(Trust.Safe(root,name))?Hash(Trust.Safe(root,name)):null;
			if(current!=(string?)row["before"]&&current!=(string?)row["after"])throw new IOException("Recovery file changed");
			if(row["before"]is not null&&Hash(Trust.Safe(transaction,"backup/"+name))!=(string?)row["before"])throw new InvalidDataException("BOOTSTRAP");
		}
		journal["status"]="rolling_back";Write(State(root),journal);
		// Rows are undone in reverse order of application. Files that did not exist before are
		// deleted, and the others are copied back from their backups, which are kept.
		foreach(var row in journal["files"]!.AsArray().Reverse())
		{
			var target=Trust.Safe(root,(string?)row!["path"]!);
			if(row["before"]is null)File.Delete(target);
			else Replace(Trust.Safe(transaction,"backup/"+(string?)row["path"]),target);
		}
		journal["status"]="rolled_back";Write(State(root),journal);Write(Trust.Safe(transaction,"result.json"),journal);
		// If no branded entry remains after rollback, the legacy executable is made visible again.
		if(!File.Exists(Trust.Safe(root,BrandedEntry)))SetLegacyVisibility(root,false);
	}
	/// <summary>
	/// Verifies the embedded channel with the configured key and finds the release that pins the
	/// embedded manifest. Each journal path must then appear once and match a manifest row's hash,
	/// or be an accepted retirement deletion.
	/// </summary>
	static JsonNode Authenticate(string root,JsonNode journal)
	{
		var config=new Engine(root).Config;
		var channelBytes=Convert.FromBase64String((string?)journal["channel"]!);
		var signature=Convert.FromBase64String((string?)journal["signature"]!);
		Trust.Verify(channelBytes,signature,(string)config["public_key"]!,(string)config["key_id"]!);
		var manifestBytes=Convert.FromBase64String((string?)journal["manifest"]!);
		var layout=Layout(config);
		var channelNode=JsonNode.Parse(channelBytes)!;
		var pin=Trust.Hex(manifestBytes);
		var release=JournalRelease(channelNode,layout,pin);
		if(Trust.Hex(manifestBytes)!=(string?)release["manifest_sha256"])throw new InvalidDataException("SIGNATURE");
		var snapshot=JsonNode.Parse(manifestBytes)!;
		Snapshot(snapshot,release,layout);
		var files=snapshot["files"]!.AsArray();
		var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach(var row in journal["files"]!.AsArray())
		{
			var name=(string?)row!["path"]!;
			// Removing the legacy entry is accepted only when its prior hash
			// is one that the schema 3 manifest retires.
			var retireToken=(int?)snapshot["schema"]==3
				&&name==LegacyEntry&&row["after"]is null
				&&row["before"]is not null
				&&RetirementHashes(snapshot).Contains(
					(string)row["before"]!);
			if(!names.Add(name)||(!retireToken&&(row["after"]is null||!files.Any(r=>(string?)r!["path"]==name&&(string?)r["sha256"]==(string?)row["after"]))))
				throw new InvalidDataException("SIGNATURE");
		}
		return snapshot;
	}
	/// <summary>
	/// Tries all three selection modes and keeps the rows that pin this manifest. Distinct uses
	/// reference equality, so one row reached by several modes counts once. Two different matching
	/// rows make SingleOrDefault throw, and no match throws SIGNATURE.
	/// </summary>
	internal static JsonNode JournalRelease(
		JsonNode channel,string layout,string pin)
	{
		return new[]
		{
			Select(channel,layout),
			Select(channel,layout,true,1),
			Select(channel,layout,true,2)
		}.Where(r=>r is not null&&(string?)r["manifest_sha256"]==pin)
		.Distinct().SingleOrDefault()??throw new InvalidDataException("SIGNATURE");
	}
	/// <summary>
	/// Sets or clears only the Hidden attribute and keeps the others. A missing file is left alone.
	/// </summary>
	internal static void SetLegacyVisibility(string root,bool hidden)
	{
		var path=Trust.Safe(root,LegacyEntry);
		if(File.Exists(path))File.SetAttributes(path,hidden
			?File.GetAttributes(path)|FileAttributes.Hidden
			:File.GetAttributes(path)&~FileAttributes.Hidden);
	}
	/// <summary>
	/// Before any change, each row needs an allowed path, a live hash equal to "before" and a
	/// staged hash equal to "after". Each existing file is copied to backup/ and the copy's hash is
	/// verified.
	/// </summary>
	internal static string ApplyPrepared(string root,JsonNode journal,string stage)
	{
		RefuseGame();
		var entry=SnapshotEntry(Authenticate(root,journal));
		var allowed=Allowed(root,Layout(new Engine(root).Config),entry);
		foreach(var row in journal["files"]!.AsArray())
		{
			var name=(string)row!["path"]!;var live=Trust.Safe(root,name);
			if(!allowed.Contains(name)||((File.Exists(live)?Hash(live):null)!=(string?)row["before"]||(row["after"]is not null&&Hash(Trust.Safe(stage,"staged/"+name))!=(string?)row["after"])))throw new InvalidDataException("BOOTSTRAP");
			if(row["before"]is not null)
			{var backup=Trust.Safe(stage,"backup/"+name);Directory.CreateDirectory(Path.GetDirectoryName(backup)!);File.Copy(live,backup);if(Hash(backup)!=(string?)row["before"])throw new IOException("Backup checksum mismatch");}
		}
		// The applying status is written before the first replacement, so a crash leaves a journal
		// that Pending reports and recover mode can undo.
		journal["status"]="applying";Write(State(root),journal);
		try
		{
			foreach(var row in journal["files"]!.AsArray())
			{
				var target=Trust.Safe(root,(string?)row!["path"]!);
				if(row["after"]is null)File.Delete(target);
				else Replace(Trust.Safe(stage,"staged/"+(string?)row["path"]),target);
				// Each file is checked right after it is replaced or deleted. Any exception rolls
				// back the whole journal through Restore and is then rethrown.
				if(row["after"]is null?File.Exists(target):Hash(target)!=(string?)row["after"])throw new IOException("Installed checksum mismatch");
			}
			journal["status"]="committed";Write(State(root),journal);Write(Trust.Safe(stage,"result.json"),journal);
			// The legacy executable is hidden when the committed entry is branded and shown
			// otherwise.
			SetLegacyVisibility(root,entry==BrandedEntry);
		}
		catch{Restore(root,journal);throw;}
		return entry;
	}
	/// <summary>
	/// Runs only from inside the helpers directory with exactly five arguments. It waits up to two
	/// minutes for the parent to exit, and a parent that is already gone is ignored.
	/// </summary>
	public static async Task Handover(string[] args)
	{
		if(args.Length!=5||args[0]!="--launcher-handover")throw new InvalidDataException("PATH");
		var root=Path.GetFullPath(args[1]);var self=Path.GetFullPath(Environment.ProcessPath!);
		if(!self.StartsWith(Trust.Safe(root,".zennevik-launcher/self/helpers")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("PATH");
		try{using var parent=Process.GetProcessById(int.Parse(args[2]));using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(2));await parent.WaitForExitAsync(timeout.Token);}catch(ArgumentException){}
		// The root is upper-cased with a trailing separator before hex encoding, so differently
		// cased spellings of one root share a single mutex name.
		var identity=Trust.Hex(Encoding.UTF8.GetBytes((root+Path.DirectorySeparatorChar).ToUpperInvariant()));
		using var mutex=new Mutex(true,@"Local\ZENNEVIK.Launcher."+identity,out var owned);
		if(!owned)throw new IOException("BUSY");
		using var lockStream=RootFallback.Guard(root);RefuseGame();
		var entry=File.Exists(Trust.Safe(root,BrandedEntry))?BrandedEntry:LegacyEntry;
		// In recover mode the journal in active.json is rolled back, then the entry is chosen
		// again from what remains. In apply mode the transaction's prepared.json is applied.
		if(args[3]=="recover"){Restore(root,JsonNode.Parse(File.ReadAllBytes(State(root)))!);entry=File.Exists(Trust.Safe(root,BrandedEntry))?BrandedEntry:LegacyEntry;}
		else if(args[3]=="apply"){var transaction=Trust.Safe(root,".zennevik-launcher/self/transactions/"+args[4]);var prepared=JsonNode.Parse(File.ReadAllBytes(Trust.Safe(transaction,"prepared.json")))!;entry=ApplyPrepared(root,prepared,transaction);}
		else throw new InvalidDataException("PATH");
		// The lock and mutex are released before the resulting entry executable is started, so
		// neither is still held when it begins.
		lockStream.Dispose();mutex.ReleaseMutex();mutex.Dispose();
		Process.Start(new ProcessStartInfo(Trust.Safe(root,entry)){WorkingDirectory=root,UseShellExecute=true});
	}
}

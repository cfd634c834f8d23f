/*
 * Validates and decodes an audio file with ffprobe and ffmpeg from a tools folder. Probe reads
 * sample rate, channels and duration and rejects out-of-range files; Analyze takes that info, has
 * ffmpeg write raw float samples to a temp file, then gives ChartGenerator.Analyze a callback that
 * reads frames from it. Both start the tools through Run.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Threading; using System.Threading.Tasks;
namespace HopSlash {
public static class BoundedAudioAnalysis {
 public sealed class AudioInfo { public int sampleRate, channels; public double duration; }
 public const double MaxSeconds=1200;
 /// <summary>
 /// Missing or unparseable keys stay 0; a duration that fails to parse becomes 0 and skips the
 /// duration check below.
 /// </summary>
 public static async Task<AudioInfo> Probe(string path,string tools,CancellationToken token){var text=await Run(tools,"ffprobe.exe",new[]{"-v","error","-select_streams","a:0","-show_entries","stream=sample_rate,channels:format=duration","-of","default=noprint_wrappers=1",path},token,15000);var info=new AudioInfo();foreach(var line in text.Split('\n')){var p=line.Trim().Split('='); if(p.Length!=2)continue;if(p[0]=="sample_rate")int.TryParse(p[1],out info.sampleRate);if(p[0]=="channels")int.TryParse(p[1],out info.channels);if(p[0]=="duration")double.TryParse(p[1],NumberStyles.Float,CultureInfo.InvariantCulture,out info.duration);}
  if(info.sampleRate<8000||info.sampleRate>192000||info.channels<1||info.channels>8)throw new InvalidOperationException("音声形式を確認できません。MP3・WAV・OGGの別のファイルを選んでください。");
  if(!double.IsNaN(info.duration)&&info.duration>0&&(info.duration<2||info.duration>MaxSeconds+.05))throw new InvalidOperationException("2秒から20分の音声を選んでください。");
  // Estimated size as 4-byte floats: 1200 s at 48000 Hz stereo is 460.8 million bytes and passes,
  // while the same length at 192000 Hz with 8 channels does not.
  if(info.duration*info.sampleRate*info.channels*4>1073741824.0)throw new InvalidOperationException("音声のデータ量が大きすぎます。48 kHz以下のステレオ音声に変換してください。");
  return info;}
 /// <summary>
 /// The -t and -fs options cap decoding near the length and size limits that Probe enforces.
 /// </summary>
 public static async Task<SongAnalysis> Analyze(string path,string tools,string tempRoot,AudioInfo info,CancellationToken token){Directory.CreateDirectory(tempRoot);var raw=Path.Combine(tempRoot,Guid.NewGuid().ToString("N")+".f32");try{await Run(tools,"ffmpeg.exe",new[]{"-nostdin","-v","error","-i",path,"-map","0:a:0","-vn","-t","1201","-fs","1073741824","-acodec","pcm_f32le","-f","f32le","-y",raw},token,180000);
  // A file at the size cap, or more than a second shorter than probed, means decoding stopped
  // early. The reader seeks to frame×channels×4, zero-fills anything past the end and reuses one
  // growing byte buffer.
  return await Task.Run(()=>{using var file=new FileStream(raw,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan);long frames=file.Length/(info.channels*4L);double seconds=frames/(double)info.sampleRate;if(seconds<2||seconds>MaxSeconds+.05)throw new InvalidOperationException("2秒から20分の音声を選んでください。");if(file.Length>=1073741000L||(info.duration>0&&seconds<info.duration-1))throw new InvalidOperationException("音声を最後まで展開できませんでした。空き容量と音声ファイルを確認してください。");byte[] bytes=Array.Empty<byte>();return ChartGenerator.Analyze(checked((int)frames),info.channels,info.sampleRate,(frame,target)=>{token.ThrowIfCancellationRequested();int need=target.Length*4;if(bytes.Length<need)bytes=new byte[need];Array.Clear(bytes,0,need);file.Position=(long)frame*info.channels*4;int got=0;while(got<need){int read=file.Read(bytes,got,need-got);if(read==0)break;got+=read;}Buffer.BlockCopy(bytes,0,target,0,need);});},token);}
  finally{try{File.Delete(raw);}catch(IOException){}}}
 /// <summary>
 /// The linked source fires on caller cancellation or after timeout milliseconds; either one kills
 /// the process through the registration below.
 /// </summary>
 static async Task<string> Run(string tools,string tool,string[] arguments,CancellationToken token,int timeout){token.ThrowIfCancellationRequested();string executable=YouTubeImport.FindTool(tool,tools);if(executable==null)throw new InvalidOperationException(tool+" が見つかりません（Tools\\YouTube）。ゲーム一式を確認してください。");using var linked=CancellationTokenSource.CreateLinkedTokenSource(token);linked.CancelAfter(timeout);var start=new ProcessStartInfo(executable,string.Join(" ",arguments.Select(YouTubeImport.Quote))){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=tools};
  start.EnvironmentVariables["PATH"]=tools+Path.PathSeparator+Environment.GetFolderPath(Environment.SpecialFolder.System);
  // Both streams are drained at once so that a full pipe cannot stall the child.
  using var process=new Process{StartInfo=start};process.Start();var output=ReadBounded(process.StandardOutput);var error=ReadBounded(process.StandardError);using var registration=linked.Token.Register(()=>{try{if(!process.HasExited)process.Kill();}catch(InvalidOperationException){}});
  // The caller's token is checked before the linked one, so a user cancel surfaces as cancellation
  // and only the timeout becomes TimeoutException.
  await Task.Run(()=>process.WaitForExit());await Task.WhenAll(output,error);token.ThrowIfCancellationRequested();
  if(linked.IsCancellationRequested)throw new TimeoutException("音声の読み込みに時間がかかりすぎました。別のファイルを選んでください。");
  if(process.ExitCode!=0)throw new InvalidOperationException("音声を読み込めませんでした。ファイルの破損や空き容量を確認してください。");return output.Result;}
 /// <summary>
 /// Keeps the first 65536 characters but reads on to the end.
 /// </summary>
 static async Task<string> ReadBounded(StreamReader reader){var text=new StringBuilder();var buffer=new char[2048];int read;while((read=await reader.ReadAsync(buffer,0,buffer.Length))>0){int room=65536-text.Length;if(room>0)text.Append(buffer,0,Math.Min(read,room));}return text.ToString();}
}}

/*
 * Plain data holders: a parameter set with case-insensitive keys, a float sample buffer, and
 * request and result records that share generation, sequence and volume fields.
 */
using System;

using System.Collections.Generic;

using System.Collections.Concurrent;



using System.Diagnostics;


using System.Web.Script.Serialization;



using System.Runtime;


class Spec {
  public string Eng="";
  public Dictionary<string,string> P=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// A missing key yields an empty string rather than an exception.
  /// </summary>
  public string G(string k) { string v; return P.TryGetValue(k,out v)?v:""; }
  public string Key="";
}

class Pcm {
  public float[] D;
  public int R;
}

class Job {
  public int Gen;
  public int Seq,Sid,Vol,Start;
  public float Speed,Base;
  public string Text;
  public Spec M;
  public bool Preload;
  /// <summary>
  /// Starts timing as soon as the job is constructed.
  /// </summary>
  public Stopwatch Age=Stopwatch.StartNew();
}

class Clip {
  public int Gen;
  public int Seq,Vol,Idx;
  public Pcm Audio;
  public bool Last,Failed;
  public Stopwatch Age;
  public bool First;
}

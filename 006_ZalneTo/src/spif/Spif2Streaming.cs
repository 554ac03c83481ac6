/*
 * Protobuf enum contracts for the streaming tag format, each name mapped to a fixed wire value.
 */
namespace spif
{
  /// <summary>
  /// Audio codec kinds numbered 1 to 6; Spif2Demuxer keeps the ES codec as a plain int, so these
  /// values must not change.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"ESAudioCodec")]
  public enum ESAudioCodec
  {
      
          [global::ProtoBuf.ProtoEnum(Name = @"MPEG2Audio", Value = 1)]
      MPEG2Audio = 1,
            
          [global::ProtoBuf.ProtoEnum(Name = @"ADTSAACAudio", Value = 2)]
      ADTSAACAudio = 2,
            
          [global::ProtoBuf.ProtoEnum(Name = @"RawAACAudio", Value = 3)]
      RawAACAudio = 3,
            
          [global::ProtoBuf.ProtoEnum(Name = @"RawPCMAudio", Value = 4)]
      RawPCMAudio = 4,
            
          [global::ProtoBuf.ProtoEnum(Name = @"WavAudio", Value = 5)]
      WavAudio = 5,
            
          [global::ProtoBuf.ProtoEnum(Name = @"AudioAvcodec", Value = 6)]
      AudioAvcodec = 6
  }

  /// <summary>
  /// Spif2Demuxer acts only on AVVIDEO and AVAUDIO ES tags; ES tags of the other types are logged
  /// and then ignored.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"ESType")]
  public enum ESType
  {
      
          [global::ProtoBuf.ProtoEnum(Name = @"MUX", Value = 1)]
      MUX = 1,
            
          [global::ProtoBuf.ProtoEnum(Name = @"AVVIDEO", Value = 2)]
      AVVIDEO = 2,
            
          [global::ProtoBuf.ProtoEnum(Name = @"AVAUDIO", Value = 3)]
      AVAUDIO = 3,
            
          [global::ProtoBuf.ProtoEnum(Name = @"SUBTITLES", Value = 4)]
      SUBTITLES = 4,
            
          [global::ProtoBuf.ProtoEnum(Name = @"SIGNALLING", Value = 5)]
      SIGNALLING = 5,
            
          [global::ProtoBuf.ProtoEnum(Name = @"AUX", Value = 6)]
      AUX = 6
  }
}

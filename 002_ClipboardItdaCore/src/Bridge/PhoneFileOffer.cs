namespace ClipboardItda.Core.Bridge;

/// 스마트폰이 내놓은 수신 가능 파일.
public sealed record PhoneFileOffer(string Id, string Name, long Bytes, string Mime);

/// 내려받아 저장한 파일. Acknowledged는 저장 완료 ack까지 성공했는지를 말한다.
public sealed record FileReceived(string Name, string Path, long Bytes, bool Acknowledged);

/// 스마트폰에 보내 저장된 파일. Name은 스마트폰이 저장한 이름이다.
public sealed record FileSent(string Name, long Bytes);

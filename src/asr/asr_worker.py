# 视频转文字：DyAsr 在程序目录下运行
#   python -u asr/asr_worker.py <media> <modelDir> <size> <device> <ffmpeg>
# ffmpeg 解出 16k 单声道音频，faster-whisper 转写；stdout 只打一行 JSON：asr-ok（text）或 asr-fail（msg）。
import json
import os
import subprocess
import sys
import tempfile


def say(o):
    print(json.dumps(o, ensure_ascii=False), flush=True)


def main(argv):
    if len(argv) < 6:
        return say({"type": "asr-fail", "msg": "参数不全：media modelDir size device ffmpeg"})
    media, model_dir, size, device, ffmpeg = argv[1:6]
    if not os.path.isfile(media):
        return say({"type": "asr-fail", "msg": "找不到视频文件：" + media})
    try:
        from faster_whisper import WhisperModel
    except ImportError:
        return say({"type": "asr-fail", "msg": "没装 faster-whisper（pip install faster-whisper）"})
    with tempfile.TemporaryDirectory() as tmp:
        wav = os.path.join(tmp, "audio.wav")
        try:
            r = subprocess.run([ffmpeg, "-nostdin", "-y", "-i", media, "-vn", "-ac", "1", "-ar", "16000", wav], capture_output=True)
        except OSError as e:
            return say({"type": "asr-fail", "msg": "ffmpeg 启动失败：" + str(e)})
        if r.returncode != 0:
            err = r.stderr.decode("utf-8", "replace").strip().splitlines()
            return say({"type": "asr-fail", "msg": "视频读不了（ffmpeg 解码失败）：" + (err[-1] if err else "")})
        try:
            segments, _ = WhisperModel(size, device=device, download_root=model_dir).transcribe(wav)
            text = "".join(s.text for s in segments).strip()
        except Exception as e:
            return say({"type": "asr-fail", "msg": "转写失败：" + str(e)})
    say({"type": "asr-ok", "text": text})


if __name__ == "__main__":
    main(sys.argv)

# Stand-in for the faster-whisper package (its models come from a hub at run time, which these machines
# cannot reach). Only what src/asr/asr_worker.py calls: WhisperModel(size, device=, download_root=) and
# transcribe(wav) -> (segments, info). The recognising is done by Debian's pocketsphinx
# (`pocketsphinx_continuous`, US English model): each line it prints is one segment.
import subprocess
from types import SimpleNamespace


class WhisperModel:
    def __init__(self, size, device="cpu", download_root=None):
        pass

    def transcribe(self, wav):
        r = subprocess.run(["pocketsphinx_continuous", "-infile", wav, "-logfn", "/dev/null"], capture_output=True)
        if r.returncode != 0:
            err = r.stderr.decode("utf-8", "replace").strip().splitlines()
            raise RuntimeError("pocketsphinx_continuous 退出码 %d %s" % (r.returncode, err[-1] if err else ""))
        lines = r.stdout.decode("utf-8", "replace").splitlines()
        return [SimpleNamespace(text=" " + t.strip()) for t in lines if t.strip()], None

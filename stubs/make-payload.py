#!/usr/bin/env python3
# Makes the placeholder payload for the stand-in game in stubs/Steam, not a real translation: each patched
# file is its stand-in with the English text turned into Korean. Writes src/Resources/Patch001 ... Patch011,
# each the gzip of the recipe that Engine.ApplyDelta reads, and src/Resources/manifest.json, then prints the
# sha256 of the manifest (Engine.ManifestSha256) and of the stand-in memoria.exe (native_sha256 in Engine.Load).
import difflib, gzip, hashlib, json, os, struct

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..")
GAME = os.path.join(ROOT, "stubs", "Steam", "steamapps", "common", "Memoria")
OUT = os.path.join(ROOT, "src", "Resources")
NAMES = ["data.vis", "scenes/scene.vs003", "scenes/scene.vs008"] + ["lua/chapter_%d_dialogue_structure.lua" % n for n in range(1, 9)]
KOREAN = {
    "An old amulet": "오래된 부적", "A rusty key": "녹슨 열쇠", "New game": "새 게임",
    "The forest is silent.": "숲은 고요하다.", "Is anyone there?": "거기 누구 있어요?",
    "The tower rises above the town.": "탑이 마을 위로 솟아 있다.", "We have to go up.": "올라가야 해.",
    "Where are we going?": "우리 어디로 가?", "To the old library.": "오래된 도서관으로.",
    "The door is locked.": "문이 잠겼어.", "Then we need the key.": "그럼 열쇠가 필요해.",
    "Do you hear that?": "저 소리 들려?", "It is only the wind.": "바람 소리일 뿐이야.",
    "Who are you?": "당신은 누구죠?", "A friend of your father.": "네 아버지의 친구란다.",
    "The bridge is gone.": "다리가 사라졌어.", "We will find another way.": "다른 길을 찾을 거야.",
    "I remember this place.": "이곳이 기억나.", "You were here before?": "전에 와 본 적 있어?",
    "The fairy is awake.": "요정이 깨어났어.", "Ask her about the crown.": "왕관에 대해 물어봐.",
    "It is over now.": "이제 끝났어.", "Then let us go home.": "그럼 집에 가자.",
}

def sha(data): return hashlib.sha256(data).hexdigest()

def recipe(source, target):
    # op 0 copies (offset, length) from the original, op 1 carries literal bytes, 0xff ends.
    out, ops = [b"AIWTDLT1", struct.pack("<Q", len(target))], set()
    for tag, a1, a2, b1, b2 in difflib.SequenceMatcher(None, source, target, autojunk=False).get_opcodes():
        if tag == "equal": out.append(b"\0" + struct.pack("<QQ", a1, a2 - a1)); ops.add(0)
        elif b2 > b1: out.append(b"\1" + struct.pack("<Q", b2 - b1) + target[b1:b2]); ops.add(1)
    assert ops == {0, 1}, "every recipe uses both ops"
    return gzip.compress(b"".join(out) + b"\xff", mtime=0)

os.makedirs(OUT, exist_ok=True)
files = []
for i, name in enumerate(NAMES):
    source = open(os.path.join(GAME, name), "rb").read()
    text = source.decode("utf-8")
    for english, korean in KOREAN.items(): text = text.replace(english, korean)
    target = text.encode("utf-8")
    delta = recipe(source, target)
    resource = "Patch%03d" % (i + 1)
    open(os.path.join(OUT, resource), "wb").write(delta)
    files.append({"path": name, "source_sha256": sha(source), "target_sha256": sha(target), "delta_resource": resource,
                  "delta_sha256": sha(delta), "source_bytes": len(source), "target_bytes": len(target), "delta_bytes": len(delta)})
native = sha(open(os.path.join(GAME, "memoria.exe"), "rb").read())
manifest = json.dumps({"schema_version": 1, "app_id": 243200, "build_id": 1456990, "game": "Memoria", "creator": "MELNONEX",
                       "version": "1.0", "native_sha256": native, "files": files}, ensure_ascii=False, indent=1).encode("utf-8")
open(os.path.join(OUT, "manifest.json"), "wb").write(manifest)
print("manifest.json sha256:", sha(manifest))
print("memoria.exe sha256:", native)

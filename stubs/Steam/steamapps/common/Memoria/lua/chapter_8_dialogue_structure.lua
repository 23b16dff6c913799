-- chapter 8
dialogue = {
  { speaker = "sabine", text = "It is over now." },
  { speaker = "bryan", text = "Then let us go home." },
}

-- chapter 7
dialogue = {
  { speaker = "sabine", text = "The fairy is awake." },
  { speaker = "bryan", text = "Ask her about the crown." },
}
